/*
 * Reports whether a string parses as a mail address; null, empty or unparsable text gives false.
 */
using System;
using System.Net.Mail;

namespace Calmedor.Common.GUI.Helpers
{
	public abstract class EmailValidatorHelper
	{
		public static bool Validate(string email)
		{
			if (string.IsNullOrEmpty(email))
				return false;

			try
			{
				// Only the parse matters: a FormatException from MailAddress marks the text
				// invalid.
				var addr = new MailAddress(email).Address;
				return true;
			}
			catch (FormatException)
			{
				return false;
			}
		}
	}
}
