/*
 * Holds a static initialization flag and an Initialize entry point whose body is empty.
 */
namespace Calmedor.Common.GUI.Startup {
    internal class ComponentInitializer {
        private static bool initialized;

        internal static void Initialize() {
        }

        public ComponentInitializer() {
        }

        static ComponentInitializer() {
        }
    }
}
