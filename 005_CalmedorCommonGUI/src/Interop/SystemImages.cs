/*
 * Exposes shield, error, warning, info and help images as static read-only fields.
 */
namespace Calmedor.Common.GUI.Interop {
    public abstract class SystemImages {
        public static readonly SystemImage Shield;
        public static readonly SystemImage Error;
        public static readonly SystemImage Warning;
        public static readonly SystemImage Info;
        public static readonly SystemImage Help;
    }
}
