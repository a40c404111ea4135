/*
 * Event data for a certificate failure on an endpoint: the URL, pin and error messages are stored
 * as passed, while the certificate is rendered to text once at construction.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

internal class CertificateErrorEventArgs : EventArgs
{
    private readonly Uri _url;
    private readonly string _pin;
    private readonly ICollection<string> _messages;
    private readonly string _certificate;

    public CertificateErrorEventArgs(Uri uri, string pin, X509Certificate certificate,
        ICollection<string> messages)
    {
        _url = uri;
        _pin = pin;
        _messages = messages;

        // Certificate must be non-null here. Blank lines are collapsed in a single pass, so three
        // line breaks in a row still leave two.
        _certificate = certificate.ToString().Trim()
            .Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);
    }

    public Uri GetEndpoint() => _url;
    /// <summary>
    /// Returns the pin of the certificate that failed, as passed to the constructor.
    /// </summary>
    public string GetCertificatePin() => _pin;
    public ICollection<string> GetErrors() => _messages;
    public string GetCertificateDetails() => _certificate;
}
