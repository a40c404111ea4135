using System.Windows.Input;
using FDlTTu66qmrc7HtQTqA;
using g0XvG3YfURNsF8ocGv2;
using KVCpVpfIKElJ7YgrHZe;
using m8FkneYlE0X05UW3VWM;

namespace CallToAction
{
    /// <summary>
    /// Content view model with a call-to-action button
    /// </summary>
    internal class CallToActionViewModel : BasePropertyContent, IContentViewModel, IComponentModel
    {
        #region Public Variables

        /// <summary>
        /// CTA Button
        /// </summary>
        private string _ctaText;
        /// <summary>
        /// CTA Button Command
        /// </summary>
        private ICommand _ctaCommand;

        /// <summary>
        /// Constructor
        /// </summary>
        public CallToActionViewModel(HostContext page) : base(page)
        {
        }

        /// <summary>
        /// CTA Button Text String
        /// </summary>
        public string CtaText
        {
            get => _ctaText;
            set
            {
                // The setter raises no change notification, so the bound view only reads the value
                // when it first binds.
                _ctaText = value;
            }
        }

        /// <summary>
        /// CTA Button as a command
        /// </summary>
        public ICommand CtaCommand
        {
            get => _ctaCommand;
            set
            {
                // The command is replaced without notifying the view, so assign it before the view
                // binds to it.
                _ctaCommand = value;
            }
        }

        #endregion
    }
}
