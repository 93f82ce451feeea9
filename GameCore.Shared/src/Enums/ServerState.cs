/*
 * Lists server lifecycle states; Stopped is the default zero value.
 */
namespace GameCore.Shared.Enums;

public enum ServerState
{
    Stopped,
    Starting,
    Running,
    Stopping,
    Crashed,
    Installing,
    Unknown
}
