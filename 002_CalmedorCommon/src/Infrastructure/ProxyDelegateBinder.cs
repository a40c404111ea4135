using System;
using System.Reflection;

namespace Calmedor.Common.Infrastructure {
	internal class ProxyDelegateBinder {
		internal static void Bind(int typemdt) {
			// typemdt is a row number in the TypeDef table; 0x02000000 turns it into a full
			// metadata token.
			var type = Module.ResolveType(0x02000000 + typemdt);
			var fields = type.GetFields();

			for (var fieldidx = 0; fieldidx < fields.Length; fieldidx++) {
				var field = fields[fieldidx];
				var dest = (MethodInfo)Module.
					ResolveMethod(field.MetadataToken + 0x06000000);

				// Each field must be static and of the delegate type itself.
				field.SetValue(null, Delegate.CreateDelegate(type, dest));
			}
		}
		internal static readonly Module Module = typeof(ProxyDelegateBinder).
			Assembly.ManifestModule;
	}
}
