/*
 * Two-state outcome flag; EnumMember gives each member a lowercase serialized name.
 */
using System.Runtime.Serialization;

namespace App.Outcomes
{
    internal enum ResultStatus
    {
        [EnumMember(Value = "success")]
        Success,

        [EnumMember(Value = "error")]
        Error
    }
}
