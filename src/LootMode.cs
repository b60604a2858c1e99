namespace TheDeadRemain;

/// <summary>How a carcass gives its loot.</summary>
public enum LootMode
{
    /// <summary>
    /// Harvest is zero, the value an unset LootMode holds.
    /// </summary>
    Harvest = 0,
    Vanilla = 1
}
