/*
 * Message codes numbered from -1, with Unknown declared as DefaultValue.
 */
using System.ComponentModel;

namespace Comm.Net.Models;

[DefaultValue(Unknown)]
public enum PwaMessageCode
{
    Shutdown = -1,

    OutgoingCall = 0,

    ShowConfig = 1,

    JoinFromContinuity = 2,

    Unknown = 3
}
