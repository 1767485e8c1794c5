/*
 * Reasons for rejecting a call, each with its serialized string; Rejected serializes as DECLINED.
 */
using System.Runtime.Serialization;

namespace Comm.Net.Models;

public enum RejectType
{
    [EnumMember(Value = "BUSY")]
    Busy = 1,

    [EnumMember(Value = "DECLINED")]
    Rejected = 2,

    [EnumMember(Value = "NO_ANSWER")]
    NoAnswer = 3,

    [EnumMember(Value = "Empty")]
    Empty = 4
}
