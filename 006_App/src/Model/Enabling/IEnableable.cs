/*
 * Enable takes an Action and returns a bool, while EnabledChanged notifies listeners of changes.
 */
using System;
namespace Model.Enabling;

internal interface IEnableable
{
	event EventHandler EnabledChanged;

	bool Enable(Action onEnabling);
}
