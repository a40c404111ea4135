/*
 * Adds and removes handlers for events carrying CertificateEventArgs through methods instead of a
 * C# event.
 */
using System;
using System.ServiceProcess;
using Common;
using MessagingHost.Contracts;

namespace Validation.Model
{
    interface IEventSourceViewModel
    {
        void AddEventRaised(EventHandler<CertificateEventArgs> handler);
        void RemoveEventRaised(EventHandler<CertificateEventArgs> handler);
    }
}
