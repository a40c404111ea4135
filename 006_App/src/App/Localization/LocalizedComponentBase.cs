/*
 * Abstract base for components that react to language changes. The constructor runs two startup
 * calls, stores a required context and subscribes OnLanguageChanged to the notifier it obtains
 * from that context. Dispose(true) passes the same handler to the notifier's removal call.
 * Subclasses override OnLanguageChanged, which does nothing by default.
 */
using System;

namespace App.Localization {
    using fmVvuFvCipYuDUTcVyn;
    using g2VS9rBvnQGunv7CMbW;
    using RuntimeBootstrap;
    using ResourceLoader;

    internal abstract class LocalizedComponentBase : IDescribable, IDisposable {
        private readonly ComponentContext context;
        protected LocalizedComponentBase(ComponentContext context) {
            InitializeRuntime();
            ServiceRegistry.zW2D8MbzOS8mT();
            // A null context throws here, after the startup calls have already run, so the handler
            // is never subscribed.
            this.context = context ?? throw new ArgumentNullException((string)GetLocalizedString(12322));
            ((dwBcNQBpMDhJ9R5v3xV.LanguageNotifier)GetNativeContext(Context)).GRhhcqk1BI(new EventHandler(OnLanguageChanged));
        }
        public ComponentContext Context => context;
        protected virtual void OnLanguageChanged(object sender, EventArgs args) {
        }
        protected virtual void Dispose(bool disposing) {
            // A new delegate over the same instance and method compares equal to the subscribed
            // one.
            if (disposing) { UnsubscribeLanguageChanged(GetNativeContext(Context), new EventHandler(OnLanguageChanged)); }
        }
        public void Dispose() {
            { Dispose(true); }
            GC.SuppressFinalize(this); return;
        }

        internal static void InitializeRuntime() {
            Resources.J2BhwMHw6A();
        }
        internal static object GetLocalizedString(int id) {
            return Resources.GetString(id);
        }
        internal static object GetNativeContext(object componentContext) {
            return ((ComponentContext)componentContext).rjwrib1lf2();
        }
        internal static void UnsubscribeLanguageChanged(object notifier, object handler) {
            ((dwBcNQBpMDhJ9R5v3xV.LanguageNotifier)notifier).t8FheefkQ6((EventHandler)handler);
        }
    }
}
