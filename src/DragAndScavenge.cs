namespace TheDeadRemain;

/// <summary>How the drag key works: press once to grab and again to let go, or hold it.</summary>
public enum DragMode
{
    /// <summary>
    /// Toggle is zero, the value an unset DragMode holds.
    /// </summary>
    Toggle = 0,
    Hold = 1
}

/// <summary>The states of a scavenger feeding at a carcass.</summary>
internal static class FeedStates
{
    /// <summary>
    /// These are plain ints, not an enum, so keep each value distinct.
    /// </summary>
    internal const int None = 0;
    internal const int Approaching = 1;
    internal const int Feeding = 2;
    internal const int Waiting = 3;
    internal const int Fighting = 4;
}
