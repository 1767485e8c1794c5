/*
 * Call directions, each serialized as an uppercase string through EnumMember, with Outgoing
 * declared as DefaultValue.
 */
using System.ComponentModel;
using System.Runtime.Serialization;

namespace Comm.Net.Models;

[DefaultValue(Outgoing)]
public enum CallDirectionEnum
{
    [EnumMember(Value = "INCOMING")]
    Incoming = 1,

    [EnumMember(Value = "OUTGOING")]
    Outgoing = 2,

    [EnumMember(Value = "CONTINUITY")]
    Continuity = 3,
}
