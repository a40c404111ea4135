/*
 * Gives derived view models a back command exposed as CommandBack. Executing it calls the
 * overridable OnCommandBack, which by default asks BaseWindowVM to navigate back. CanCommandBack
 * is a change-notifying flag that starts as true.
 */
using System.Windows.Input;
using App.Commands;
using App.Navigation.Back;
using App.Shell;
using ViewModels;

namespace Navigation.Base;

internal abstract class BackCommandViewModel : BaseWindowViewModel, IBackNavigation
{
	private bool canCommandBack;

	private readonly ICommand commandBack;

	public ICommand CommandBack => commandBack;

	public bool CanCommandBack
	{
		get
		{
			return canCommandBack;
		}
		protected set
		{
			SetProperty(ref canCommandBack, value, "CanCommandBack");
		}
	}

	protected BackCommandViewModel(INavigationService e)
		: base(e)
	{
		canCommandBack = true;
		commandBack = new RelayCommand(ExecuteCommandBack, null);
	}

	/// <summary>
	/// Override this to replace the default back navigation; ExecuteCommandBack ignores the command
	/// parameter.
	/// </summary>
	protected virtual void OnCommandBack()
	{
		BaseWindowVM.NavigateBack();
	}

	private void ExecuteCommandBack(object e)
	{
		OnCommandBack();
	}
}
