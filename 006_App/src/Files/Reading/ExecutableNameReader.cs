/*
 * Tries to read an ASCII name stored inside a file. It loads the whole file, follows a 32-bit
 * offset kept at byte 60 and requires a fixed value there. It then reads a region position and
 * size and takes the text just before a 2-byte length at the region's end. Any failure leaves name
 * empty and returns false.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Calmedor.Common.Logging;

namespace Files.Reading
{
	internal abstract class ExecutableNameReader
	{
		public static bool TryReadImageName(string path, out string name)
		{
			name = string.Empty;
			byte[] array;
			try
			{
				array = File.ReadAllBytes(path);
			}
			catch (Exception)
			{
				return false;
			}
			try
			{
				int num = BitConverter.ToInt32(array, 60);
				if (BitConverter.ToInt32(array, num) != 17744)
				{
					return false;
				}
				int num3 = BitConverter.ToInt32(array, num + 156);
				int num2 = BitConverter.ToInt32(array, num + 152);
				if (num3 == 0 || num2 == 0)
				{
					return false;
				}
				byte[] array2 = new byte[2];
				// E.g. position 1000 and size 200: length at bytes 1198–1199; length 12 takes
				// bytes 1186–1197.
				Array.Copy(array, num2 + num3 - 2, array2, 0, 2);
				ushort num4 = BitConverter.ToUInt16(array2, 0);
				byte[] array3 = new byte[(int)num4];
				if ((int)num4 > num3)
				{
					return false;
				}
				Array.Copy(array, num2 + num3 - 2 - (int)num4, array3, 0, (int)num4);
				string text = Encoding.ASCII.GetString(array3);
				if (!ExecutableNameReader.IsValidText(text))
				{
					return false;
				}
				name = text;
				return true;
			}
			catch (Exception ex)
			{
				ExecutableNameReader.logger.ErrorWithSentry("Not valid VPN driver", ex, null, null);
			}
			return false;
		}

		/// <summary>
		/// Control characters other than '\0' reject the text; embedded nulls pass.
		/// </summary>
		private static bool IsValidText(string text)
		{
			return !text.Where(delegate(char t, int i)
			{
				if (!char.IsControl(text, i))
				{
					return false;
				}
				return !t.Equals('\0');
			}).Any<char>();
		}

		private static readonly ILogger logger;
	}
}
