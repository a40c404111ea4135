/*
 * Combo box taking a watermark search box from its template; one handler focuses it 300 ms after
 * the drop-down opens, and another clears Tag.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Calmedor.Common.GUI.Controls;

namespace Controls.Search
{
	[TemplatePart(Name = "PART_Search", Type = typeof(WatermarkTextBox))]
	internal class SearchComboBox : ComboBox
	{
		private object searchTextBox;

		public override void OnApplyTemplate()
		{
			base.OnApplyTemplate();
			// Without this part the field stays null, and the drop-down handler then skips
			// focusing.
			searchTextBox = (WatermarkTextBox)this.GetTemplateChild("PART_Search");
		}

		private async void OnDropDownOpened(object sender, EventArgs e)
		{
			WatermarkTextBox textBox = (WatermarkTextBox)this.searchTextBox;
			if (textBox != null)
			{
				await Task.Delay(300);
				textBox.Focus();
			}
		}

		private void ClearTag(object sender, EventArgs e)
		{
			this.Tag = null;
		}
	}
}
