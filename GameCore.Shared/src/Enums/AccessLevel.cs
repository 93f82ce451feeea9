namespace GameCore.Shared.Enums;

/// <summary>
/// Numeric values follow declaration order: ReadOnly 0, ReadWrite 1, Admin 2. Reordering changes
/// stored values.
/// </summary>
public enum AccessLevel
{
    ReadOnly,
    ReadWrite,
    Admin
}
