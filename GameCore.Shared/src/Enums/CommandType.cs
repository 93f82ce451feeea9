/*
 * Lists the control actions for a server, from start and stop to kill and send input.
 */
namespace GameCore.Shared.Enums;

public enum CommandType
{
    Start,
    Stop,
    Restart,
    Kill,
    SendInput
}
