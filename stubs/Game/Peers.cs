// Stand-in for the game's networking as a second peer sees it: an RPC sent to another connected peer (ZNet.AddPeer) runs
// its handler as that peer, so ZDOMan.GetSessionID answers the peer's id meanwhile (ownership checks, replies). Not the real game.
using System;

public partial class ZDOMan
{
    /// <summary>The connected peer whose handler runs now; 0 = this session.</summary>
    internal static long s_actingPeer;

    /// <summary>Delivers a call to a target session (everybody, this one, or a connected peer) with the caller as sender;
    /// a call to a peer that is not connected is lost, as on the network.</summary>
    internal static void DeliverTo(long target, Action<long> handler)
    {
        long sender = GetSessionID();
        if (target == ZRoutedRpc.Everybody || target == sender) { handler(sender); return; }
        if (target != SessionID && (ZNet.instance == null || ZNet.instance.GetPeer(target) == null)) return;
        long was = s_actingPeer;
        s_actingPeer = target == SessionID ? 0L : target;
        try { handler(sender); }
        finally { s_actingPeer = was; }
    }
}
