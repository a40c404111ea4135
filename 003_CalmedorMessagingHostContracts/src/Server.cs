using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Calmedor.MessagingHost.Contracts
{
    /// <summary>
    /// One location of the server tree; Id is the locationId that Connect takes.
    /// </summary>
    [DataContract]
    public class Server
    {
        public Server()
        {
            Children = new List<Server>();
        }

        [DataMember]
        public int Id { get; set; }

        [DataMember]
        public string DisplayName { get; set; }

        [DataMember]
        public string Flag { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public List<Server> Children { get; set; }
    }
}
