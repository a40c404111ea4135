using System.Windows.Controls;

namespace PremiumTrial
{
    /// <summary>
    /// The premium-trial page (TrialPromptViewModel): its message, "start now", which checks the
    /// trial offer, and back.
    /// </summary>
    public partial class TrialPromptView : UserControl
    {
        public TrialPromptView()
        {
            InitializeComponent();
        }
    }
}
