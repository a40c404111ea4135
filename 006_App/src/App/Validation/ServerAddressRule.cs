/*
 * Validates a server address entered through a WPF binding. The rule passes the value to a
 * WPF-free check. That check rejects null or empty input, removes the first occurrence of a listed
 * domain ending when the lower-cased name ends with one, and matches the rest against a regular
 * expression loaded from string resources. Failing input gets a localized error message.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Calmedor.Common;
using Calmedor.Localization;

namespace App.Validation
{
	internal class ServerAddressRule : System.Windows.Controls.ValidationRule
	{
		public override System.Windows.Controls.ValidationResult Validate(object value, System.Globalization.CultureInfo cultureInfo)
		{
			// Values that are not strings become null here and so always fail the check.
			var serverName = value as string;

			if (ServerAddressCheck.IsValid(serverName))
			{
				return System.Windows.Controls.ValidationResult.ValidResult;
			}

			return new System.Windows.Controls.ValidationResult(false, ResourceNames.UI_settingsForm_InvalidServer.ToString());
		}
	}

	/// <summary>
	/// The check of ServerAddressRule, apart from the WPF rule so it can be read without WPF.
	/// </summary>
	internal static class ServerAddressCheck
	{
		static readonly Regex regex = new Regex(ResourceLoader.StringResources.GetString(45436));

		static List<string> _invalidDomainEndings = new List<string> { ".calmedor", ".hide.ru" };

		internal static bool IsValid(string serverName)
		{
			if (string.IsNullOrEmpty(serverName))
			{
				return false;
			}

			var lowerCaseServerName = serverName.ToLower();
			foreach (var domainEnding in _invalidDomainEndings)
			{
				if (lowerCaseServerName.EndsWith(domainEnding, StringComparison.OrdinalIgnoreCase))
				{
					lowerCaseServerName = lowerCaseServerName.ReplaceFirst(domainEnding, null);
					break;
				}
			}
			var match = regex.Match(lowerCaseServerName);
			return match.Success;
		}
	}
}
