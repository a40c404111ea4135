/*
 * Builds a text from user settings and passes it to GpLTZl4OUh. LoadUserSettings takes j6AYLGMy3l
 * from the first non-null of three entries under settings.I2EY9EhC9V. GetExtraParameters formats
 * the pairs of one nested JSON object read from HK5b7AmRhU, and any result is appended after a
 * resource separator.
 */
using System;
using System.Collections.Generic;
using System.Text;
using aVIMqeut7dKmc4nLHL;
using DialogWindows;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ViewModels.Settings;

internal abstract partial class BaseWindowViewModel : fRKJSlvkX9qiV4hoKVd.mi6fbfv5xW5WLj8Jt3B
{
	private readonly PageHost pageHost;

	public PageHost BaseWindowVM => pageHost;

	public void LoadUserSettings()
	{
		pnNy6BiXHNFBWI6dcnZ.riskVqiMZvNbpPDIRkW settings = UlSFaZZ5og().AppSettings.Settings.csVQj6wCll;
		string text = null;
		// The order sets priority: F1WYjVEJYN beats aDRY4clvB3, which beats CAJ97Jgb2K. If all
		// three are null, the method returns without logging.
		if (settings.I2EY9EhC9V.F1WYjVEJYN != null)
		{
			text = settings.I2EY9EhC9V.F1WYjVEJYN.j6AYLGMy3l;
		}
		else if (settings.I2EY9EhC9V.aDRY4clvB3 != null)
		{
			text = settings.I2EY9EhC9V.aDRY4clvB3.j6AYLGMy3l;
		}
		else if (settings.I2EY9EhC9V.CAJ97Jgb2K != null)
		{
			text = settings.I2EY9EhC9V.CAJ97Jgb2K.j6AYLGMy3l;
		}
		else
		{
			return;
		}
		// A chosen entry whose j6AYLGMy3l is null is logged as an error and not passed on.
		if (text == null)
		{
			zIWFxjuIy5().Error(ResourceLoader.Resources.GetString(6312), null);
			return;
		}
		string text2 = GetExtraParameters();
		if (!string.IsNullOrEmpty(text2))
		{
			text = text + ResourceLoader.Resources.GetString(6358) + text2;
		}
		It2Q1s4kqxbjqn9nj6U.wZbb0p45iWk3tWiJwih.GpLTZl4OUh(text);
	}

	private string GetExtraParameters()
	{
		string value = UlSFaZZ5og().AppSettings.Settings.HK5b7AmRhU;
		if (!string.IsNullOrEmpty(value))
		{
			try
			{
				// The setting is parsed twice. A missing key makes the indexer throw, and a
				// non-object member makes the JObject cast throw. Invalid JSON also throws, and
				// each of these lands in the catch.
				Dictionary<string, object> dictionary = JsonConvert.DeserializeObject<Dictionary<string, object>>(((JObject)JsonConvert.DeserializeObject<Dictionary<string, object>>(value)[ResourceLoader.Resources.GetString(6364)]).ToString());
				StringBuilder stringBuilder = new StringBuilder();
				foreach (KeyValuePair<string, object> item in dictionary)
				{
					stringBuilder.Append(string.Format(ResourceLoader.Resources.GetString(6376), item.Key, item.Value));
				}
				if (stringBuilder.Length > 0)
				{
					// One trailing character left by the last formatted pair is trimmed. An empty
					// dictionary skips this and returns an empty string.
					stringBuilder.Remove(stringBuilder.Length - 1, 1);
				}
				return stringBuilder.ToString();
			}
			catch (Exception)
			{
				// Any failure logs the raw setting and returns an empty string, so the caller
				// keeps its text unchanged.
				zIWFxjuIy5().Warn(ResourceLoader.Resources.GetString(6396) + value);
				return "";
			}
		}
		return "";
	}

	protected void ShowHostDialog(Func<DialogWindowBase> e)
	{
		UlSFaZZ5og().HYor59gs3S().ShowHostWindowDialog(e, ResourceLoader.Resources.GetString(6442));
	}
}
