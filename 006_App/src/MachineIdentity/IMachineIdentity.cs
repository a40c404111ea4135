/*
 * Declares a single method that returns a machine identifier as a string.
 */
using System.Security.Cryptography;

namespace MachineIdentity
{
	internal interface IMachineIdentity
	{
		string GetMachineId();
	}
}
