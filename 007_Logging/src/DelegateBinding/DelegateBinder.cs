using System;
using System.Reflection;

namespace DelegateBinding
{
    class DelegateBinder
    {
        internal delegate void ObjectAction(object o);

        internal static readonly Module currentModule;

        static DelegateBinder()
        {
            var t = typeof (DelegateBinder);
            currentModule = t.Assembly.ManifestModule;
        }

        /// <summary>
        /// The argument is a row number, turned into a TypeDef token by adding 0x02000000; the type
        /// is resolved in this assembly's manifest module only.
        /// </summary>
        internal static void BindDelegates(int typemdt)
        {
            var t = currentModule.ResolveType(0x02000000 + typemdt);

            foreach (var f in t.GetFields())
            {
                // Each field's token plus the offset must resolve to a method in this module, or
                // the cast or resolve throws.
                var m = (MethodInfo) currentModule.ResolveMethod(f.MetadataToken + 0x06000000);
                f.SetValue(null, Delegate.CreateDelegate(t, m));
            }
        }
    }
}
