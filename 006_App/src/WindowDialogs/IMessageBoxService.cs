/*
 * Message box contract with overloads taking either localized resource names or plain strings;
 * each returns the MessageBoxResult the user chose.
 */
using System.Windows;
using Calmedor.Common.Localization;

namespace WindowDialogs
{
    internal interface IMessageBoxService
    {
        MessageBoxResult ShowMessageBox(ResourceName message, ResourceName caption, MessageBoxButton buttons, MessageBoxImage icon);

        MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon);

        /// <summary>
        /// Dialog variant with an option flag, option text and details text, which default to false
        /// and null.
        /// </summary>
        MessageBoxResult ShowMessageBoxDialog(ResourceName message, ResourceName caption, MessageBoxButton buttons, MessageBoxImage icon, bool option = false, ResourceName optionText = null, ResourceName detailsText = null);
    }
}
