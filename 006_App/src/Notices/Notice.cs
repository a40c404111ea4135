/*
 * Base dialog view model holding a notice's text and warning flag, plus a close command and
 * closability that only subclasses can set. It derives from LocalizedComponent, so on a language
 * switch it raises PropertyChanged for Text after the base handling, which lets bindings read it
 * again.
 */
using System;
using System.Windows.Input;
using App.Dialogs;
using App.Localization.Components;
using App.Navigation.Context;

namespace Notices
{
	internal class Notice : LocalizedComponent, IDialogViewModel
	{
		private string text;

		private ICommand commandClose;

		private bool canClose;

		private bool isWarning;

		public Notice(IClientServices context)
			: base(context)
		{
		}

		public string Text
		{
			get
			{
				return text;
			}
			set
			{
				text = value;
			}
		}

		public ICommand CommandClose
		{
			get
			{
				return commandClose;
			}
			protected set
			{
				commandClose = value;
			}
		}

		public bool CanClose
		{
			get
			{
				return canClose;
			}
			protected set
			{
				canClose = value;
			}
		}

		public bool IsWarning
		{
			get
			{
				return isWarning;
			}
			set
			{
				isWarning = value;
			}
		}

		protected override void OnLanguageChanged(object sender, EventArgs e)
		{
			base.OnLanguageChanged(sender, e);
			RaisePropertyChanged("Text");
		}
	}
}
