/*
 * A location-list view model that plugs context data and settings into hooks of its base class.
 * Networks and the current network come from the context. Changing the current network or a
 * favourite writes to the application settings and saves them straight away. The quick-connect
 * commands open host-window dialogs. The network dialog gets a callback that deletes the network
 * from settings and from both lists.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Calmedor.Core.Backend.Api;

namespace KZBWKJCubMSiJ3M5L3p
{
	internal class MainLocationsVM : liImS3C887AD8vtVPDS.oNlmlYCZIfQY4SC2h01, SearchViewModel
	{
		private readonly x7s9KNZjuac7CWq3sJM.dFGYYqZeg9Jy16AIMa3 navigationVM;

		public MainLocationsVM(IntroContext context, Calmedor.ViewModels.Locations.Mode mode = Calmedor.ViewModels.Locations.Mode.All)
			: base(context, mode)
		{
			// Created once per instance and exposed unchanged through NavigationVM.
			navigationVM = new Calmedor.ViewModels.NavigationVM(context);
		}

		protected override IReadOnlyCollection<NetworkInfo> ContextNetworkInfos => Context.fLttVnkiNY().Networks();

		protected override string StreamingSurveyUrl => Context.AppSettings.Settings.HL1B1u8ljD.nCo3V8Qq2h;

		/// <summary>
		/// The cast throws InvalidCastException if BaseWindowVM is not an IntroContext.
		/// </summary>
		protected override void OnCommandUpgradeAccount(xxkFFTCy4VieeKJm9iI.antGcRCWPpDIZ3TX4Ka location)
		{
			((IntroContext)BaseWindowVM).PricingPages.mPlABW4KYB();
		}

		protected override void OnCommandQuickConnect(xxkFFTCy4VieeKJm9iI.antGcRCWPpDIZ3TX4Ka location)
		{
			// The dialog is built inside the factory passed to ShowHostWindowDialog, so
			// construction is left to that method.
			Context.Y2ftvH8g90().ShowHostWindowDialog(() =>
			{
				burQ73Cvv5Ce73UBc7e.LQH6jVCIcCII4vM4dyB dialog = new burQ73Cvv5Ce73UBc7e.LQH6jVCIcCII4vM4dyB(location, this);
				dialog.Ed6LqtisWJ(() => new wq27IGWNK1AdU9tuNJY.ddvGrWWgTjgcPLyUYVd());
				return dialog;
			}, Diagnostics2.ResourceStrings.c4FyyTWpyJ(12950));
		}

		protected override void OnCommandQuickMhConnect(rpMeOIC1NbJrDmqd4iK.Q6Ze1wCrfLmDGCdVlhY network)
		{
			Context.Y2ftvH8g90().ShowHostWindowDialog(() =>
			{
				// RemoveNetwork is handed over as a callback, so deletion happens only when the
				// dialog invokes it.
				GdGP5nC3sEnqChqQAsa.n1pED5CLoJAD7biiVQU dialog = new GdGP5nC3sEnqChqQAsa.n1pED5CLoJAD7biiVQU(network, this, () => RemoveNetwork(network));
				dialog.Ed6LqtisWJ(() => new jUjaZIyQpNa9wpoFTps.CVZXqYWzIGNN6pCHtRF());
				return dialog;
			}, (string)Diagnostics2.ResourceStrings.c4FyyTWpyJ(12978));
		}

		private void RemoveNetwork(rpMeOIC1NbJrDmqd4iK.Q6Ze1wCrfLmDGCdVlhY network)
		{
			// The id is removed from both settings collections before the single Save, so the
			// saved state never holds it in only one of them.
			Context.AppSettings.Settings.Qil7yN86tp.Remove(network.Id);
			Context.AppSettings.Settings.soo7Y7Una7.Remove(network.Id);
			Context.AppSettings.Save();
			Context.AppSettings.Settings.Cs3O9PsoT8();

			liImS3C887AD8vtVPDS.oNlmlYCZIfQY4SC2h01.cM3gVL5yRoLHyt0tLiK lists = (liImS3C887AD8vtVPDS.oNlmlYCZIfQY4SC2h01.cM3gVL5yRoLHyt0tLiK)Ewj68ilfIO;

			// Only the first search entry with a matching Id is removed; if there is none, the
			// search list is left untouched.
			lVeaJTphrw3bTgYfSaU.TaRsrfps97NY11MZ9fC searchEntry = lists.JKjdlruCbQ().OfType<lVeaJTphrw3bTgYfSaU.TaRsrfps97NY11MZ9fC>().FirstOrDefault(item => item.Id == network.Id);
			if (searchEntry != null)
			{
				lists.JKjdlruCbQ().Remove((SearchItem)searchEntry);
			}

			lVeaJTphrw3bTgYfSaU.TaRsrfps97NY11MZ9fC listEntry = lists.nqWdX9y2cL().FirstOrDefault(item => item.Id == network.Id);
			// If no entry matches, or Remove returns false, sUdCdlqOLr is called as a fallback.
			if (listEntry == null || !lists.nqWdX9y2cL().Remove(listEntry))
			{
				sUdCdlqOLr();
			}
		}

		protected override NetworkInfo ContextCurrentNetworkInfo
		{
			get
			{
				return Context.fLttVnkiNY().Current;
			}
			// The value is dereferenced after the context assignment, so a null value throws once
			// the context already holds it.
			set
			{
				Context.fLttVnkiNY().Current = value;
				Context.AppSettings.Settings.dn872EjuM2 = value.tbLSpGV7eL;
				Context.AppSettings.Settings.SelectedServerDisplayName = value.DisplayName;
				Context.AppSettings.Save();
			}
		}

		public x7s9KNZjuac7CWq3sJM.dFGYYqZeg9Jy16AIMa3 NavigationVM => navigationVM;

		protected override xxkFFTCy4VieeKJm9iI.antGcRCWPpDIZ3TX4Ka CreateLocationVM(NetworkInfo e, xxkFFTCy4VieeKJm9iI.antGcRCWPpDIZ3TX4Ka i)
		{
			return new xxkFFTCy4VieeKJm9iI.antGcRCWPpDIZ3TX4Ka(e, i);
		}

		/// <summary>
		/// The favourite flag is keyed by the network's tbLSpGV7eL and saved on every change.
		/// </summary>
		protected override void OnFavoriteChanged(xxkFFTCy4VieeKJm9iI.antGcRCWPpDIZ3TX4Ka e)
		{
			Context.AppSettings.Settings.YegOs7jsQV(e.NetworkInfo.tbLSpGV7eL, e.IsFavorite);
			Context.AppSettings.Save();
		}

		/// <summary>
		/// e must be a UserControl or the cast throws; collapsing it also removes it from layout.
		/// </summary>
		protected override void OnApplyingSortMode(object e)
		{
			((UserControl)e).Visibility = Visibility.Collapsed;
		}
	}
}
