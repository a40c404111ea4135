namespace Calmedor.ComLib
{
    /// <summary>
    /// Generic is -1, keeping the other reasons numbered from 0.
    /// </summary>
    public enum DisconnectReason
    {
        Generic = -1,
        Exception,
        User,
        Timeout,
        AuthFailed,
        TapDriverException,
        SoftEtherDriverException,
        SoftEtherConflictedInstallation,
        SoftEtherMissedFiles,
        ProtocolError,
        CommandLineError,
        ConnectFailed,
        ServerError,
        ApiError,
        AuthorizationError,
        ClosedExternally,
        AppIssue,
        ServiceDisconnected,
        NoWorkingMethods,
        CLIENT_VERSION_TOO_OLD,
        INVALID_CERTIFICATE,

        // Names that other versions of the code use for the same reasons.
        Unknown = Generic,
        UNKNOWN = Generic,
        Unset = Generic,
        Error = Exception,
        None = Exception,
        UserInitiated = Exception,
        UserRequested = User,
        UserRequest = User,
        ClientRequest = User,
        Manually = User,
        Normal = User,
        Successfull = User,
        ExitSuccess = User,
        ConnectTimeout = Timeout,
        RasTimeout = Timeout,
        AuthenticationFailed = AuthFailed,
        AuthFail = AuthFailed,
        AUTH_FAILED = AuthFailed,
        BadCredentials = AuthFailed,
        TapDriverMissing = TapDriverException,
        VpnDriverNotInstalled = TapDriverException,
        SoftEtherDriverMissing = SoftEtherDriverException,
        SoftEtherDriverNotInstalled = SoftEtherDriverException,
        SoftEtherConflict = SoftEtherConflictedInstallation,
        ConnectionFailed = ConnectFailed,
        ConnectionError = ConnectFailed,
        WireGuardApiError = ApiError
    }
}
