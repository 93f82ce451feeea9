/*
 * Tells the two license kinds apart: Master and Node.
 */
namespace GameCore.Shared.Enums;

public enum LicenseType
{
    Master,
    Node
}
