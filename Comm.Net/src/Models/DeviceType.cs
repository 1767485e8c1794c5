using System.ComponentModel;

namespace Comm.Net.Models;

/// <summary>
/// Zero maps to Unknown, so an unset field reads as Unknown.
/// </summary>
[DefaultValue(Unknown)]
public enum DeviceType
{
    /// <summary>
    ///     Unknown by default.
    /// </summary>
    Unknown = 0,

    Android = 1,
    Ios = 2,
    Web = 3,
    Desktop = 4
}
