/*
 * A message-center view model that adds nothing to its base; construction only forwards navigation
 * and parameter.
 */
using App.MessageCenter;
using App.Shell;
using MessageCenter.ViewModels;

namespace MessageCenter.ViewModels
{
	class StartupViewModel : MessageCenterViewModel, IMessageCenterViewModel
	{
		public StartupViewModel(INavigationService navigation, object parameter) : base(
				navigation, parameter)
		{
		}
	}
}
