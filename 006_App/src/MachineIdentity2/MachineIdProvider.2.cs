/*
 * Gets the machine ID from the provider that the stored log source returns.
 */
namespace MachineIdentity2
{
    internal class MachineIdProvider : MachineIdentity.IMachineIdentity
    {
        private readonly object logSource;

        public MachineIdProvider(uNC9ml3TUbnjIWKSjjZ.LogSource logSource)
        {
            this.logSource = logSource;
        }

        public string GetMachineId()
        {
            // The object field is cast back to LogSource, and nL9uYA1BKf's result is cast to the
            // provider interface.
            return ((J6dndg3pebUBsZOlBE5.IMachineIdProvider)((uNC9ml3TUbnjIWKSjjZ.LogSource)logSource).nL9uYA1BKf()).GetMachineId();
        }
    }
}
