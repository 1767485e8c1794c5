/*
 * Kinds of object to share, the screen or a window, valued 0 and 1.
 */
namespace Comm.Net.Models;

public enum ShareObjectType
{
    Screen,

    Window
}
