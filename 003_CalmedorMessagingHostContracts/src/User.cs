using System.Runtime.Serialization;

namespace Calmedor.MessagingHost.Contracts
{
    /// <summary>
    /// The signed-in account as the browser extension sees it; ExpiryDate is written in the invariant
    /// culture and UpgradeLink is null when no upgrade is offered.
    /// </summary>
    [DataContract]
    public class User
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string ExpiryDate { get; set; }

        [DataMember]
        public string UpgradeLink { get; set; }
    }
}
