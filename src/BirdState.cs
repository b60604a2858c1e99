namespace TheDeadRemain;

/// <summary>The states a bird flock passes through.</summary>
internal enum BirdState
{
    /// <summary>
    /// Explicit numbers keep each state's value fixed if the members are reordered.
    /// </summary>
    Waiting = 0,
    Arriving = 1,
    Circling = 2,
    Descending = 3,
    Feeding = 4,
    Ascending = 5,
    Scatter = 6,
    Leaving = 7,
    Gone = 8
}
