/*
 * Mutable holder for an update check result: whether an update exists, whether it is mandatory,
 * the new Version and a change log URL. Nothing links the fields, so each one is set independently
 * and defaults to false or null.
 */
using System;

namespace Calmedor.GUI.Core
{
    class UpdateInfo
    {
        private bool isMandatoryUpdate;
        private string changeLogUrl;
        private Version newVersion;
        private bool updateAvailable;

        public bool IsMandatoryUpdate
        {
            get { return isMandatoryUpdate; }
            set { isMandatoryUpdate = value; }
        }

        public string ChangeLogUrl
        {
            get { return changeLogUrl; }
            set { changeLogUrl = value; }
        }

        public Version NewVersion
        {
            get { return newVersion; }
            set { newVersion = value; }
        }

        public bool UpdateAvailable
        {
            get { return updateAvailable; }
            set { updateAvailable = value; }
        }
    }
}
