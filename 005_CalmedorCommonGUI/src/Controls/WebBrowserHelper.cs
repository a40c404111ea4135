using System.Windows.Controls;
using Common.GUI.Extensions;

namespace Calmedor.Common.GUI.Controls
{
	/// <summary>
	/// Prepares the WebBrowser that EmbeddedBrowser wraps: each time a page arrives, the browser's
	/// internal flag is set through ReflectionExtensions.EnableInternalFlag.
	/// </summary>
	internal static class WebBrowserHelper
	{
		internal static void Initialize(WebBrowser browser)
		{
			browser.Navigated += (sender, args) => browser.EnableInternalFlag();
		}
	}
}
