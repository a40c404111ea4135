/*
 * Ranks ping quality in three levels, where a lower value means better quality.
 */
namespace Calmedor.ViewModels.Locations
{
	internal enum PingQuality
	{
		Good = 0,
		Middle = 1,
		Bad = 2
	}
}
