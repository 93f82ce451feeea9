/*
 * Names a node's operating system: Windows or Linux.
 */
namespace GameCore.Shared.Enums;

public enum OperatingSystemType
{
    Windows,
    Linux
}
