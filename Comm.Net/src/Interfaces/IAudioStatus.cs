/*
 * Three boolean flags for a participant's mute and talking state.
 */
namespace Comm.Net.Interfaces;

public interface IAudioStatus
{
    bool IsAudioMuted { get; set; }

    bool IsTalking { get; set; }

    bool IsNotMutedNotTalking { get; set; }
}
