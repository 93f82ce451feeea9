namespace GameCore.Shared.Enums;

/// <summary>
/// Numeric values follow declaration order: Read 0, Write 1, Admin 2. Reordering changes stored
/// values.
/// </summary>
public enum AccessLevel
{
    Read,
    Write,
    Admin
}
