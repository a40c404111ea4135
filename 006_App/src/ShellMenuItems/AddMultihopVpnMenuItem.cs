/*
 * Adds a menu entry whose command opens a host-window dialog built over the settings' Multihops
 * collection. When the dialog reports a selected id, the settings are saved and applied, and that
 * id is passed to the caller's callback.
 */
namespace ShellMenuItems {
    using System.Windows.Input;
    using System;
    using App.Localization.Components;
    using App.Navigation.Context;
    using App.Servers.Items;
    using CommandSource;
    using MultihopSelection;
using App.Components.Host;

    internal class AddMultihopVpnMenuItem : LocalizedComponent, ICommandHolder, INamedItem
    {
        readonly ICommand addCommand;

        public ICommand Command => addCommand;

        public object Item => this;

        public string Name => Calmedor.Localization.ResourceNames.NewMultihopVpn_Add?.ToString();

        public bool IsVisible => true;

        public AddMultihopVpnMenuItem(
            IClientServices app,
            Action<int> selected) : base(app)
        {
            this.addCommand = new App.Commands.RelayCommand(
                arg => {
                    // Declared outside the factory so the dialog that the factory creates can
                    // still be read after ShowHostWindowDialog returns; it stays null if the
                    // factory never ran.
                    MultihopDialogViewModel dialog = null;

                    app.GetWindowDialogs().ShowHostWindowDialog(
                        () => {
                            dialog = new MultihopDialogViewModel(
                                app,
                                app.AppSettings.Settings.Multihops);
                            dialog.SetContentFactory(() => new ComponentHostControl());
                            return dialog;
                        },
                        Calmedor.Localization.ResourceNames.NewMultihopVpn_Add.ToString());

                    // Null dialog or no selected id means nothing is saved or reported.
                    if (dialog?.GetLastSelectedId() == null)
                        return;

                    app.AppSettings.Save();
                    app.AppSettings.Settings.Apply();

                    // The callback may be null; it runs only after the settings have been saved
                    // and applied.
                    selected?.Invoke(
                        dialog.GetLastSelectedId().Value);
                });
        }
    }
}
