namespace App.Features
{
    /// <summary>
    /// The offline-mode switch HttpApiClient turns on when a request gets no answer although the
    /// internet is reachable; Enable reports whether this call turned it on, so the request is
    /// retried once.
    /// </summary>
    internal class OfflineMode : IFeatureToggle
    {
        private bool enabled;

        public bool Enable()
        {
            if (enabled)
                return false;
            enabled = true;
            return true;
        }
    }
}
