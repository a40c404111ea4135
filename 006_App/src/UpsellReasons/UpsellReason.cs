/*
 * Enumerates five upsell reasons, from free trial activation through uninstall.
 */
namespace UpsellReasons
{
	internal enum UpsellReason
	{
		FreeTrialActivation,
		FirstVpnConnection,
		BandwidthLimitReached,
		Purchase,
		Uninstall
	}
}
