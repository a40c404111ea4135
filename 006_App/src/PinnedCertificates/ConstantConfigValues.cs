namespace PinnedCertificates
{
    /// <summary>
    /// The fixed names PinnedCertificateClient uses: the two GlobalConfig keys of the info service's
    /// pinned certificate, the path of its ping service and that service's operations, and the
    /// header that carries the session assessment.
    /// </summary>
    internal static class ConstantConfigValues
    {
        public const string InfoServiceCertificatePins = "InfoServiceCertificatePins";
        public const string InfoServicePinnedCertificate = "InfoServicePinnedCertificate";

        public const string WcfPingServiceAddress = "/PingService.svc";
        public const string WcfPingAlive = "/Alive";
        public const string WcfPingGetCookie = "/GetCookie";
        public const string WcfPingCancelConnection = "/CancelConnection";
        public const string WcfPingMaximumUpstream = "/MaximumUpstream";
        public const string WcfPingMaximumDownstream = "/MaximumDownstream";
        public const string WcfPingGetIP = "/GetIP";

        public const string VpnAssessmentName = "VpnAssessment";
    }
}
