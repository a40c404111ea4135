/*
 * Exposes the version from the inherited Context as text, converted again on every get.
 */
using System;

namespace VersionInfo
{
    using App.Localization.Components;
    using App.Navigation.Context;

    internal class VersionViewModel : LocalizedComponent
    {
        public VersionViewModel(IClientServices services) : base(services)
        {
        }

        public string Version
        {
            get
            {
                return Context.Version.ToString();
            }
        }
    }
}
