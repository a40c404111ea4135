/*
 * Carries the suggestion container holders gathered while scanning the settings tabs.
 */
using Calmedor.Common.GUI;
using System.Collections.Generic;

namespace SettingsPanel
{
	public partial class SettingsView
	{
		private struct SuggestionCollector
		{
			public List<SuggestionContainerHolder> Holders;
		}
	}
}
