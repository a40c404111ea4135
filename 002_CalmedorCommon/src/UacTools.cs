using System.Security.Principal;

namespace Calmedor.Common
{
    public static class UacTools
    {
        /// <summary>
        /// Determines whether the current process in elevated mode.
        /// </summary>
        /// <value><c>true</c> if this process is elevated; otherwise, <c>false</c>.</value>
        public static bool IsElevated
        {
            get
            {
                // The identity is disposed after the role check; the principal is used only inside
                // this block.
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    // With UAC on, an administrator account's unelevated token reports false, so
                    // true means the process runs with administrator rights.
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
        }

        /// <summary>
        /// Determines whether the current process in non-elevated mode.
        /// </summary>
        /// <value><c>true</c> if this process is non-elevated; otherwise, <c>false</c>.</value>
        public static bool IsNonElevated => !IsElevated;
    }
}
