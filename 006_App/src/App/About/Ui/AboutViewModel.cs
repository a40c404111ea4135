/*
 * Exposes the application context's version, converted to text, for binding in the about view.
 */
namespace App.About.Ui
{
    internal class AboutViewModel : ViewModelBase
    {
        public AboutViewModel(AppContext application) : base(application)
        {
        }

        public string Version => Context.Version.ToString();
    }
}
