/*
 * Extracts a length-prefixed ASCII string stored at the end of an executable's PE certificate
 * table. TryReadExeString reads the whole file and locates the PE header. It reads the table's
 * offset and size, then takes a 2-byte length from the table's last two bytes and the string that
 * precedes it. The string is accepted only if IsPrintableText finds no control characters.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Calmedor.Common.Logging;

namespace ExecutableInfo
{
	internal abstract class ExeStringReader
	{
		private static readonly object logger;

		internal static object instance;

		/// <summary>
		/// Returns true when no character is a control character other than NUL, since
		/// MatchesControlChar ignores '\0'.
		/// </summary>
		private static bool HasNoControlChars(object e)
		{
			ExeStringReader.ControlCharFilter o = new ExeStringReader.ControlCharFilter();
			o.text = (string)e;
			return !o.text.Where(new Func<char, int, bool>(o.MatchesControlChar)).Any();
		}

		public static bool TryReadExeString(object e, out string i)
		{
			i = string.Empty;
			byte[] o;
			// File read failures return false without logging; parse failures below are logged.
			try
			{
				o = (byte[])ExeStringReader.ReadFileBytes(e);
			}
			catch (Exception)
			{
				return false;
			}
			try
			{
				// Offset 60 holds the PE header offset, and 17744 is the little-endian "PE\0\0"
				// signature.
				int p = ExeStringReader.ReadInt32At(o, 60);
				if (ExeStringReader.ReadInt32At(o, p) != 17744)
				{
					return false;
				}
				// In a 32-bit optional header, p+152 and p+156 are the certificate table's file
				// offset and size.
				int u = ExeStringReader.ReadInt32At(o, p + 156);
				int t = BitConverter.ToInt32(o, p + 152);
				if (u == 0 || t == 0)
				{
					return false;
				}
				byte[] x = new byte[2];
				// Example: t=0x1000 and u=0x200 put the length at 0x11FE; with s=10 the string
				// spans 0x11F4 to 0x11FD.
				Array.Copy(o, t + u - 2, x, 0, 2);
				ushort s = ExeStringReader.ReadUInt16At(x, 0);
				byte[] array = new byte[s];
				// A length larger than the whole table cannot fit before the trailer.
				if (s > u)
				{
					return false;
				}
				ExeStringReader.CopyBytes(o, t + u - 2 - s, array, 0, s);
				string text = ((Encoding)ExeStringReader.GetAsciiEncoding()).GetString(array);
				if (ExeStringReader.IsPrintableText(text))
				{
					i = text;
					return true;
				}
				return false;
			}
			catch (Exception e2)
			{
				((ILogger)ExeStringReader.logger).ErrorWithSentry((string)ExeStringReader.LookupString(20322), e2, null, null);
			}
			// Reached after an out-of-range offset or other exception is logged.
			return false;
		}

		/// <summary>
		/// Resources are initialised first because LookupString supplies the logger name.
		/// </summary>
		static ExeStringReader()
		{
			ExeStringReader.InitializeRuntimeServices();
			ExeStringReader.InitializePlatform();
			ExeStringReader.logger = LoggerFactory.Get((string)ExeStringReader.LookupString(20390));
		}

		internal static object ReadFileBytes(object e)
		{
			return File.ReadAllBytes((string)e);
		}

		internal static int ReadInt32At(object e, int i)
		{
			return BitConverter.ToInt32((byte[])e, i);
		}

		internal static ushort ReadUInt16At(object e, int i)
		{
			return BitConverter.ToUInt16((byte[])e, i);
		}

		internal static void CopyBytes(object e, int i, object o, int p, int s)
		{
			Array.Copy((byte[])e, i, (byte[])o, p, s);
		}

		internal static object GetAsciiEncoding()
		{
			return Encoding.ASCII;
		}

		internal static bool IsPrintableText(object e)
		{
			return ExeStringReader.HasNoControlChars(e);
		}

		internal static object LookupString(int e)
		{
			return ResourceLoader.StringResources.GetString(e);
		}

		internal static bool IsInstanceNull()
		{
			return ExeStringReader.instance == null;
		}

		internal static ExeStringReader GetInstance()
		{
			return (ExeStringReader)ExeStringReader.instance;
		}

		internal static void InitializeRuntimeServices()
		{
			ResourceLoader.StringResources.Initialize();
		}

		internal static void InitializePlatform()
		{
			Startup5.Bootstrap2.Run2();
		}

		private sealed class ControlCharFilter
		{
			public ControlCharFilter()
			{
				ControlCharFilter.InitializeFilterServices();
				ControlCharFilter.InitializePlatformHooks();
			}

			/// <summary>
			/// Used as a Where predicate over text, so i indexes the same string as t.
			/// </summary>
			internal bool MatchesControlChar(char t, int i)
			{
				if (ControlCharFilter.IsControlCharAt(this.text, i))
				{
					return t.CompareTo(default(char)) != 0;
				}
				return false;
			}

			internal static void InitializeFilterServices()
			{
				ResourceLoader.StringResources.Initialize();
			}

			internal static void InitializePlatformHooks()
			{
				Startup5.Bootstrap2.Run2();
			}

			internal static bool IsFilterInstanceNull()
			{
				return ControlCharFilter.Instance == null;
			}

			internal static ExeStringReader.ControlCharFilter GetFilterInstance()
			{
				return ControlCharFilter.Instance;
			}

			internal static bool IsControlCharAt(object e, int i)
			{
				return char.IsControl((string)e, i);
			}

			public string text;

			internal static ExeStringReader.ControlCharFilter Instance;
		}
	}
}
