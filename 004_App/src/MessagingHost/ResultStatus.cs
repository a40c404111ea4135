/*
 * Two result outcomes; EnumMember gives each a lowercase name for serializers that read it.
 */
using System.Runtime.Serialization;

namespace MessagingHost
{
    internal enum ResultStatus {
        [EnumMember(Value = "success")] Success,
        [EnumMember(Value = "error")] Error,
    }
}
