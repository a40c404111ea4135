/*
 * Presents a message whose channel payload holds BBCode-style markup and converts it to HTML for
 * display. One parser, shared by all instances and built once in the static constructor from tag
 * definitions read from string resources, does the conversion. RawText returns the unconverted
 * payload entry. GetHtmlText runs that same entry through the parser and wraps the result between
 * a prefix and suffix taken from resources.
 */
using App.Logging.Entries;
using App.Navigation.Context;
using CodeKicker.BBCode;
using StringResources = ResourceLoader.StringResources;

namespace Messages.Formatted
{
	class BbCodeMessageItem : Messages.Items.MessageItemBase
	{
		/// <summary>
		/// Static and readonly, so the static constructor assigns it before any instance can call
		/// GetHtmlText.
		/// </summary>
		static readonly BBCodeParser parser;

		public BbCodeMessageItem(ExpiringMessage message, IClientServices services) : base(message, services)
		{
		}

		public override string RawText
		{
			get
			{
				return GetMessage().GetChannel()
						.Payload[StringResources.GetString(10012)];
			}
		}

		public string GetHtmlText()
		{
			// Reads the same payload key as RawText, so the HTML and raw views are built from
			// identical text.
			string text = GetMessage().GetChannel()
					.Payload[StringResources.GetString(10012)];
			string html = parser.ToHtml(text);
			return string.Concat(StringResources.GetString(10024),
					html,
					StringResources.GetString(10154));
		}

		static BbCodeMessageItem()
		{
			// Each tag takes a name plus opening and closing templates. One entry passes an empty
			// closing template with two flags, and another passes two flags of its own. The last
			// tag carries two attributes that share one id, one with an empty name and one named
			// like its id.
			parser = new
					BBCodeParser(new BBTag[]
							{
									new BBTag(StringResources.GetString(10180),
											StringResources.GetString(10186),
											StringResources.GetString(10196)),
									new BBTag(StringResources.GetString(10208),
											StringResources.GetString(10214),
											StringResources.GetString(10284)),
									new
											BBTag(StringResources.GetString(10302),
													StringResources.GetString(10308),
													StringResources.GetString(10284)),
									new
											BBTag(StringResources.GetString(10394),
													StringResources.GetString(10406),
													StringResources.GetString(10460)),
									new
											BBTag(StringResources.GetString(10476),
													StringResources.GetString(10486), "", false, true),
									new
											BBTag(StringResources.GetString(10538),
													StringResources.GetString(10552),
													StringResources.GetString(10580)),
									new BBTag(StringResources.GetString(10610),
											StringResources.GetString(10622),
											StringResources.GetString(10634)),
									new
											BBTag(StringResources.GetString(10648),
													StringResources.GetString(10654),
													StringResources.GetString(10666), true, false),
									new
											BBTag(StringResources.GetString(10000),
													StringResources.GetString(10680),
													StringResources.GetString(10720),
													new BBAttribute[]
															{
																	new
																			BBAttribute(
																					StringResources.GetString(10732),
																					""),
																	new
																			BBAttribute(
																					StringResources.GetString(10732),
																					StringResources.GetString(10732))
															})
							});
		}
	}
}
