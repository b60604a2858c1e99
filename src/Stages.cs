namespace TheDeadRemain
{
    /// <summary>
    /// What a carcass looks like, stated once so that state, visuals and description say the same thing.
    /// </summary>
    internal static class Stages
    {
        internal const int Fresh = 0;
        internal const int Picked = 1;
        internal const int Bones = 2;
        internal const int Gone = 3;

        /// <summary>
        /// Any stage outside 0 to 2 is named Gone, including Gone itself.
        /// </summary>
        internal static string Name(int stage)
        {
            switch (stage)
            {
                case Fresh: return "Fresh";
                case Picked: return "Picked";
                case Bones: return "Bones";
                default: return "Gone";
            }
        }
    }
}
