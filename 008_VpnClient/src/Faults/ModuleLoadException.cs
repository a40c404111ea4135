/*
 * Declares an internal exception type that carries only a message string, which is passed
 * unchanged to the base Exception.
 */
using System;
namespace Faults
{
    using global::System.Net.Sockets;
internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }
    }
}
