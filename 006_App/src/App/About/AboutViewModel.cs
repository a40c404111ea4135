/*
 * Exposes the host context's version as text for an about view, passing the context on to the base
 * class.
 */
namespace App.About
{
    using Dro7uGfZrRrkvmM6Vyy;
    using CTw4EF6HVH4GbQXFAFW;
    using KVCpVpfIKElJ7YgrHZe;

    internal class AboutViewModel : ViewModelBase
    {
        public AboutViewModel(HostContext context) : base(context)
        {
        }

        public string Version
        {
            get
            {
                // Converted on each read, so it reflects whatever Version holds at that moment.
                return Context.Version.ToString();
            }
        }
    }
}
