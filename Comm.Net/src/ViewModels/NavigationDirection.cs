/*
 * Navigation kinds, valued 0 to 3 from Refresh to Home.
 */
namespace Comm.Net.ViewModels;

public enum NavigationDirection
{
    Refresh,
    Forward,
    Backward,
    Home,
}
