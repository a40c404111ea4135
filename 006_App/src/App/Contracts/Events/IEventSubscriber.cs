/*
 * Lets callers attach and detach handlers for certificate validation events raised elsewhere.
 */
using System;
using iQFd54gm0cTjeBorPji;

namespace App.Contracts.Events;

internal interface IEventSubscriber
{
    void AddHandler(EventHandler<CertificateValidationEventArgs> handler);

    void RemoveHandler(EventHandler<CertificateValidationEventArgs> handler);
}
