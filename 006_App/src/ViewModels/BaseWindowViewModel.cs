/*
 * Base for window view models that passes the navigation context to the localized base and exposes
 * the navigation service itself as BaseWindowVM.
 */
using App.Localization.Components;
using App.Shell;

namespace ViewModels
{
	internal abstract class BaseWindowViewModel : LocalizedComponent
	{
		private readonly INavigationService m_BaseWindowVM;

		public INavigationService BaseWindowVM => m_BaseWindowVM;

		protected BaseWindowViewModel(INavigationService navigation) : base(navigation.Context)
		{
			m_BaseWindowVM = navigation;
		}
	}
}
