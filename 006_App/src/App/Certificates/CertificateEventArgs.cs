/*
 * Carries the result of a certificate check to event handlers: the request URI, host, error
 * messages and a text form of the certificate, all fixed at construction and read back through
 * getter methods.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;


namespace App.Certificates
{
    class CertificateEventArgs : EventArgs
    {
        private readonly Uri requestUri;
        private readonly string host;
        private readonly ICollection<string> errorMessages;
        private readonly string certificateInfo;

        public CertificateEventArgs(Uri requestUri, string host, X509Certificate certificate, ICollection<string> errorMessages)
        {
            this.requestUri = requestUri;
            this.host = host;
            this.errorMessages = errorMessages;
            // The certificate text is trimmed and each doubled line break collapsed to one; a null
            // certificate throws here.
            this.certificateInfo = certificate.ToString().Trim().Replace(Environment.NewLine + Environment.NewLine, Environment.NewLine);
        }
        public Uri GetRequestUri() => 
            this.requestUri;

        public string GetHost() => 
            this.host;

        public ICollection<string> GetErrorMessages() => 
            this.errorMessages;

        public string GetCertificateInfo() => 
            this.certificateInfo;
    }
}
