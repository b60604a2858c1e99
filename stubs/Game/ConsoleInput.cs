// Stand-in for the game's console input: a typed line runs in the console's Update, inside a frame, as in the game
// (so whatever a command destroys goes at the end of that frame). Not the real game.
using System.Collections.Generic;

public partial class Console
{
    /// <summary>Lines typed and not yet run.</summary>
    internal readonly Queue<string> m_typed = new Queue<string>();

    private void Update()
    {
        while (m_typed.Count > 0) TryRunCommand(m_typed.Dequeue());
    }
}
