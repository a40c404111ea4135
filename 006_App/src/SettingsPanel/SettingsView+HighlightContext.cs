/*
 * Keeps the highlighted element and its original brush so a bound Restore method can later put
 * that brush back.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace SettingsPanel
{
	public partial class SettingsView
	{
		private sealed class HighlightContext
		{
			public Button actionButton;

			public Brush savedForeground;

			public Control targetControl;

			public Brush savedBackground;

			public TextBlock labelTextBlock;

			public Brush savedLabelBackground;

			/// <summary>
			/// Only the field pair set for the element's type is filled; the others stay null.
			/// </summary>
			internal void RestoreForeground()
			{
				actionButton.Foreground = savedForeground;
			}

			internal void RestoreBackground()
			{
				targetControl.Background = savedBackground;
			}

			internal void RestoreLabelBackground()
			{
				labelTextBlock.Background = savedLabelBackground;
			}
		}
	}
}
