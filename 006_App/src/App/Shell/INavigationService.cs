/*
 * Shell navigation contract. It can show the main page, any page with an optional parameter, or a
 * support page carrying a failure message. It can also go back or log out, and it exposes the
 * client context, the pricing pages and the status bar view-model.
 */
using App.Branding;
using App.MainForm;
using App.Navigation.Context;
using App.Pricing;

namespace App.Shell
{
    internal interface INavigationService
    {
        void ShowMainPage(bool resetNavigation, bool showWelcome);

        void ShowPage(Calmedor.ViewModels.CalmeDorPages page, object parameter = null);

        void ShowFailureContactSupportPage(string message);

        void Logout();

        void NavigateBack();

        IClientServices Context { get; }

        IViewActions PricingPages { get; }

        StatusBarViewModel MainFormVM { get; }

        void RefreshAppIcon(AppSettings settings);
    }
}
