/*
 * Holds the result of an update check: whether an update exists, whether it is mandatory, the new
 * version and a change log address. Each property reads and writes its own backing field with no
 * checks, so unset values stay false or null.
 */
using System;


namespace App.Updates
{
    class UpdateInfo
    {
        private bool isMandatoryUpdate;
        private string changeLogUrl;
        private Version newVersion;
        private bool updateAvailable;

        public UpdateInfo()
        {
        }
        public bool IsMandatoryUpdate
        {
            get => 
                this.isMandatoryUpdate;
            set => 
                this.isMandatoryUpdate = value;
        }

        public string ChangeLogUrl
        {
            get => 
                this.changeLogUrl;
            set => 
                this.changeLogUrl = value;
        }

        public Version NewVersion
        {
            get => 
                this.newVersion;
            set => 
                this.newVersion = value;
        }

        public bool UpdateAvailable
        {
            get => 
                this.updateAvailable;
            set => 
                this.updateAvailable = value;
        }
    }
}
