using System.Reflection;

namespace Calmedor.Common.GUI.Extensions
{
    static class ObjectExt
    {
        public static void Todo(this object owner)
        {
            // If the field is missing or holds null, the method just returns and changes nothing.
            FieldInfo fi = owner.GetType().GetField("TodoObject", BindingFlags.NonPublic | BindingFlags.Instance);
            if (fi == null)
                return;
            object obj = fi.GetValue(owner);
            if (obj == null)
                return;
            obj.GetType().InvokeMember("Fin", BindingFlags.SetProperty, null, obj, new object[] { true });
        }
    }
}
