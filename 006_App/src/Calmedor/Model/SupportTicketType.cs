
/*
 * Enumerates three support ticket kinds, tagged with a description attribute.
 */
namespace Calmedor.Services
{
	[EnumBinding.Description("SupportTicketType")]
	internal enum SupportTicketType
	{
		Issue,
		Crash,
		Question
	}
}
