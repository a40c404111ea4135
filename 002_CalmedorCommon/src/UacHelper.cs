/*
 * Reports whether the current Windows identity is in the built-in Administrators role, and offers
 * the inverse as a convenience.
 */
using System.Security.Principal;

namespace Calmedor.Common
{
    public abstract class UacHelper
    {
        public static bool IsElevated
        {
            get
            {
                bool result = false;
                {
                    // The identity is disposed right after the role check.
                    using (var id = WindowsIdentity.GetCurrent())
                    {
                        result = new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
                    }

                }
                return result;
            }
        }

        public static bool IsNonElevated
        {
            get
            {
                return !IsElevated;
            }
        }
    }
}
