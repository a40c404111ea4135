namespace PlanPrompts
{
    using System.Windows.Input;
    using DialogWindows;

    /// <inheritdoc />
    internal partial class PlanPromptViewModel : DialogWindowBase, IPlanPromptViewModel
    {
        /// <summary>
        /// CommandConnectToVPN
        /// </summary>
        public ICommand CommandConnectToVPN { get; }

        /// <summary>
        /// CommandUpgradeYourPlan
        /// </summary>
        public ICommand CommandUpgradeYourPlan { get; }
    }
}
