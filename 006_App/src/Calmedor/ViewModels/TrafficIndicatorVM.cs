using App.Localization;
using App.Progress;
using Calmedor.Localization;

namespace Calmedor.ViewModels
{
    /// <summary>
    /// The traffic meter of the main page: the share of the plan's data used, in megabytes as the
    /// account reports them, shown in gigabytes.
    /// </summary>
    internal class TrafficIndicatorVM : ObservableViewModel, IProgressIndicator
    {
        private int used;
        private int available;

        /// <summary>Used share in percent, 0 to 100.</summary>
        public double ProgressValue { get; private set; }

        public string ProgressText => string.Format("{0:0.##} / {1:0.##} {2}", used / 1024d, available / 1024d, ResourceNames.TrafficRuler_GB);

        public string ShortProgressText => string.Format("{0:0.##} {1}", used / 1024d, ResourceNames.TrafficRuler_GB);

        /// <summary>
        /// Takes the megabytes used and available; gives the percentage left and the percentage
        /// used. A plan with nothing available counts as fully used.
        /// </summary>
        public void Update(int usedMegabytes, int availableMegabytes, out int percentLeft, out double percentUsed)
        {
            used = usedMegabytes;
            available = availableMegabytes;
            percentUsed = available > 0 ? System.Math.Min(100d, 100d * used / available) : 100d;
            percentLeft = (int)(100d - percentUsed);
            ProgressValue = percentUsed;
            RaisePropertyChanged(nameof(ProgressValue));
            RefreshTexts();
        }

        /// <summary>The texts follow the language.</summary>
        public void RefreshTexts()
        {
            RaisePropertyChanged(nameof(ProgressText));
            RaisePropertyChanged(nameof(ShortProgressText));
        }
    }
}
