/*
 * A view model for editing one custom script's settings, which warns when the script file's hash
 * differs from an expected hash. The file is hashed once at construction to set the mismatch flag.
 * Changing the path or confirming through the command clears the flag. ResolveCurrentPath gives
 * the hash to store, and whether it matches the expected one.
 */
using System;
using System.Collections;
using System.Windows.Input;
using Calmedor.Common.GUI;
using Calmedor.VPN.Client.ViewModel.Settings.CustomScripts;
using App.Enums;
using App.CustomScripts;
using ScriptLauncher;

namespace App.ScriptOptions
{
	internal class ScriptSettingsViewModel : IVpnRecoveryCommands, ICustomScriptEntry
	{
		public ScriptSettingsViewModel(CustomScriptSettings settings, string expectedHash)
		{
			this.expectedHash = expectedHash;
			this.settings = settings;
			this.originalPath = settings.Path;
			string text = CustomScriptRunner.ComputeFileHash(settings.Path);
			// Set through the property so bound views are notified of the initial state.
			this.HashesNotEquals = (text != expectedHash);
			this.path = settings.Path;
			this.confirmRecalculateHashesCommand = new ActionCommand(new Action<object>(this.ConfirmRecalculateHashes), null);
		}

		private void ConfirmRecalculateHashes(object parameter)
		{
			this.HashesNotEquals = false;
			// Recorded separately because later path edits consult it and the visible flag alone
			// cannot tell a confirmation from a new path.
			this.hashesConfirmed = true;
		}

		public IEnumerable AvailableCustomScriptVisibilities => new EnumItemsSource(typeof(ScriptVisibility)).GetItems();

		public IEnumerable AvailableCustomScriptInvokeAs => new EnumItemsSource(typeof(ScriptInvokeAs)).GetItems();

		public bool HashesNotEquals
		{
			get
			{
				return this.hashesNotEquals;
			}
			private set
			{
				base.SetProperty<bool>(ref this.hashesNotEquals, value, "HashesNotEquals", null);
			}
		}

		public string Path
		{
			get
			{
				return (string)this.path;
			}
			set
			{
				if (value == (string)this.path)
				{
					return;
				}
				this.path = value;
				this.Settings.Path = value;
				// A new path has not been hashed yet, so no mismatch is shown for it.
				if (value != (string)this.originalPath)
				{
					this.HashesNotEquals = false;
				}
				else if (!this.hashesConfirmed)
				{
					// Going back to the original path without a prior confirmation raises the flag
					// again.
					this.HashesNotEquals = true;
				}
				base.RaisePropertyChanged("Path");
			}
		}

		public CustomScriptSettings Settings => this.settings;

		public ICommand CommandConfirmRecalculateHashes => this.confirmRecalculateHashesCommand;

		public string ResolveCurrentPath(out bool hashesMatch)
		{
			// Unconfirmed and unchanged path: the expected hash is returned and reported as
			// matching without reading the file.
			if (!this.hashesConfirmed && (string)this.originalPath == this.Settings.Path)
			{
				hashesMatch = true;
				return (string)this.expectedHash;
			}
			// Otherwise, after a confirmation or a path change, the current file is hashed and
			// compared.
			string result = CustomScriptRunner.ComputeFileHash(this.Settings.Path);
			hashesMatch = result == (string)this.expectedHash;
			return result;
		}

		private readonly object expectedHash;

		private readonly object originalPath;

		private bool hashesConfirmed;

		private bool hashesNotEquals;

		private object path;

		private readonly CustomScriptSettings settings;

		private readonly ICommand confirmRecalculateHashesCommand;
	}
}
