/*
 * Extends Notice with a call to action: a button label in CtaText and an ICommand run when the
 * button is pressed, both plain settable properties without change notification.
 */
using System.Windows.Input;
using App.Dialogs;
using App.Navigation.Context;
using App.Promotion;
using Notices;

namespace ConnectionPrompts
{
	internal class CtaPrompt : Notice, IPromotionViewModel, IDialogViewModel
	{
		private string ctaText;

		private ICommand ctaCommand;

		public CtaPrompt(IClientServices context)
			: base(context)
		{
		}

		public string CtaText
		{
			get
			{
				return ctaText;
			}
			set
			{
				ctaText = value;
			}
		}

		public ICommand CtaCommand
		{
			get
			{
				return ctaCommand;
			}
			set
			{
				ctaCommand = value;
			}
		}
	}
}
