using System.Windows.Controls;

namespace App.Components.Host
{
    /// <summary>
    /// The content of the add-route dialog (MultihopSelection.MultihopDialogViewModel): the entry
    /// and exit locations with their filters, and Add, which gets the dialog window to close.
    /// </summary>
    public partial class ComponentHostControl : UserControl
    {
        public ComponentHostControl()
        {
            InitializeComponent();
        }
    }
}
