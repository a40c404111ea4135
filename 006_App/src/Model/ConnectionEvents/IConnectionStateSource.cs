/*
 * Lets listeners observe ConnectionInfo state changes and lets callers mark an item as selected or
 * visible.
 */
using System;
using CKI4wiBctNi04PZbaQw;
namespace Model.ConnectionEvents;

internal interface IConnectionStateSource
{
	event EventHandler<ConnectionInfo> StateChanged;

	void SetItemSelected(ConnectionInfo item, bool selected);

	void SetItemVisible(ConnectionInfo item, bool visible);
}
