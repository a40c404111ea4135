/*
 * Identifies configuration sections by explicit integer values; only 1 and 6 are defined.
 */
namespace Model.Configuration;

internal enum ConfigSection
{
	Settings = 1,
	Protocol = 6
}
