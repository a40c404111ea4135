using System;
using System.Reflection;

namespace Common.GUI.Extensions
{
    internal static class ReflectionExtensions
    {
        public static void EnableInternalFlag(this object owner)
        {
            FieldInfo field = Type.GetTypeFromHandle(Calmedor.Common.GUI.Metadata.ModuleTokenResolver.GetTypeHandle(16777332)).GetField(Calmedor.Common.GUI.HiddenStrings.StringResources.GetString(326), BindingFlags.NonPublic | BindingFlags.Instance);
            // Without that non-public instance field, return silently.
            if (field == null) return;
            object system = field.GetValue(owner);
            // The property is set late-bound on the value's runtime type, so a missing property
            // throws.
            if (system != null) system.GetType().InvokeMember(Calmedor.Common.GUI.HiddenStrings.StringResources.GetString(360), BindingFlags.SetProperty, null, system, new object[] { true });
        }
    }
}
