/*
 * A plain message entry that uses every behaviour of the base item unchanged.
 */
using App.Logging.Entries;
using App.Navigation.Context;

namespace Messages.Standard
{
	class MessageItem : Messages.Items.MessageItemBase
	{
		public MessageItem(ExpiringMessage message, IClientServices services) : base(message, services)
		{
		}
	}
}
