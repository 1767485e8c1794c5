/*
 * Outcomes of receiving a call, with values numbered from 1.
 */
namespace Comm.Net.Models;

public enum CallReceiveStatus
{
    Accepted = 1,
    Rejected = 2,
    CallNotReceived = 3
}
