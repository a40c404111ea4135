/*
 * Turns integer metadata tokens into runtime type and field handles, resolved against the first
 * module of this class's own assembly. The static constructor captures that module handle once,
 * before any lookup runs, so callers pass only tokens.
 */
namespace Calmedor.Common.GUI.Metadata {
    using System;
    using System.Reflection;

    internal class ModuleTokenResolver {
        internal static ModuleHandle moduleHandle;
        internal static object instance;

        internal static RuntimeTypeHandle GetTypeHandle(int token) {
            return moduleHandle.GetRuntimeTypeHandleFromMetadataToken(token);
        }

        internal static RuntimeFieldHandle GetFieldHandle(int token) {
            return moduleHandle.GetRuntimeFieldHandleFromMetadataToken(token);
        }

        public ModuleTokenResolver() {
        }

        /// <summary>
        /// Index 0 is taken, so resolved tokens must come from the assembly's first module.
        /// </summary>
        static ModuleTokenResolver() {
            moduleHandle = ((Module) ((object[]) GetModules(GetTypeFromHandle(typeof(ModuleTokenResolver).TypeHandle).Assembly))[0]).ModuleHandle;
        }

        internal static bool IsInstanceNull() {
            return (instance == null);
        }

        /// <summary>
        /// Casts the shared instance field, so a stored object of another type throws.
        /// </summary>
        internal static ModuleTokenResolver GetInstance() {
            return (ModuleTokenResolver) instance;
        }

        internal static Type GetTypeFromHandle(RuntimeTypeHandle handle) {
            return Type.GetTypeFromHandle(handle);
        }

        internal static object GetModules(object assembly) {
            return ((Assembly) assembly).GetModules();
        }
    }
}
