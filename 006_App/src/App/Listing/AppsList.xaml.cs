/*
 * Lets the app list view act as a page that supplies exactly one AppItem built from itself.
 */
using b0FoJCQY5ijhhKNuqq;
using oXdcDbT5UR6Ui5NMv0;
using System.Collections.Generic;
using System.Windows.Controls;

namespace App.Listing
{
	/// <summary>
	/// Interaction logic for AppsList.xaml
	/// </summary>
	public partial class AppListView : UserControl, IAppPage
	{
		/// <summary>
		/// Deferred, so each enumeration builds a fresh item.
		/// </summary>
		public IEnumerable<AppItem> GetItems()
		{
			yield return AppItem.PVr8GCiYfJ(this);
		}
	}
}
