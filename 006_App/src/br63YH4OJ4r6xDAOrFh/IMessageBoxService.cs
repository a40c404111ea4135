/*
 * Shows WPF message boxes from either localized ResourceName keys or literal strings and returns
 * the MessageBoxResult of the user's choice.
 */
using System.Windows;
using Calmedor.Common.Localization;
namespace br63YH4OJ4r6xDAOrFh;

internal interface IMessageBoxService
{
	MessageBoxResult ShowMessageBox(ResourceName message, ResourceName caption, MessageBoxButton buttons, MessageBoxImage icon);

	MessageBoxResult ShowMessageBox(string message, string caption, MessageBoxButton buttons, MessageBoxImage icon);

	/// <summary>
	/// The dialog variant adds a flag that defaults to false and two optional button-text resources
	/// that default to null.
	/// </summary>
	MessageBoxResult ShowMessageBoxDialog(ResourceName message, ResourceName caption, MessageBoxButton buttons, MessageBoxImage icon, bool option = false, ResourceName firstButtonText = null, ResourceName secondButtonText = null);
}
