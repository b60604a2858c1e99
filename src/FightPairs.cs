/*
 * Keeps a map from a creature's instance ID to its opponent and the tick its fight ends, filled by
 * Rebuild from ZDO fight keys, and answers AreFighting against it. Rebuild scans living non-player
 * creatures whose feed state is Fighting and whose FightEnd is still ahead of network time,
 * resolves the FightOpponent ZDOID to a loaded Character, and returns the pairs whose defender
 * this peer owns, in a buffer reused between calls. Add, Remove and Decline change the map between
 * rebuilds; Decline also stores a ZDOID record so later rebuilds skip that same fight window until
 * it ends. Clear drops all of it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    // Which creature is fighting which, rebuilt from the fight keys on the creatures' ZDOs.
    internal static class FightPairs
    {
        /// <summary>
        /// A creature's opponent, by Unity instance ID, and the network tick at which the fight
        /// window closes.
        /// </summary>
        private struct Record
        {
            internal int Opponent;
            internal long End;
        }

        /// <summary>
        /// One fight whose defender this peer owns; AttackerZdo is the ZDO its fight keys were read
        /// from.
        /// </summary>
        internal struct Incoming
        {
            internal Character Attacker;
            internal Character Defender;
            internal ZDO AttackerZdo;
        }

        // A fight one side turned away from: the other side's record for the same window
        // is not paired again until that window ends.
        private struct Declined
        {
            internal ZDOID Me;
            internal ZDOID Opponent;
            internal long End;
        }

        /// <summary>
        /// Keyed by the fighter's instance ID, so a creature holds at most one opponent and a later
        /// Add or Rebuild entry replaces it.
        /// </summary>
        private static readonly Dictionary<int, Record> Partner = new Dictionary<int, Record>();
        /// <summary>
        /// Rebuild returns this same list, so its contents change on the next Rebuild or Clear.
        /// </summary>
        private static readonly List<Incoming> IncomingBuffer = new List<Incoming>();
        private static readonly List<Declined> Declines = new List<Declined>();
        /// <summary>
        /// Cache for NowTicks; -1 forces a fresh read on the first call and after Clear.
        /// </summary>
        private static int nowFrame = -1;
        private static long nowTicks;

        internal static int Count { get { return Partner.Count; } }

        // True while either side's record names the other and its window is still open.
        internal static bool AreFighting(Character a, Character b)
        {
            // Checked in both directions because Rebuild stores only the attacker's record.
            // Example: if Rebuild stored 12 against 34, AreFighting(34's creature, 12's creature)
            // misses on key 34, then finds 12 naming 34 and returns true.
            if (Partner.Count == 0 || object.ReferenceEquals(a, null) || object.ReferenceEquals(b, null)) return false;
            int aId = a.GetInstanceID();
            int bId = b.GetInstanceID();
            if (Partner.TryGetValue(aId, out Record r) && r.Opponent == bId && r.End > NowTicks()) return true;
            return Partner.TryGetValue(bId, out r) && r.Opponent == aId && r.End > NowTicks();
        }

        /// <summary>
        /// Reads ZNet time at most once per frame; without ZNet it returns long.MaxValue, so no
        /// stored End counts as still open.
        /// </summary>
        private static long NowTicks()
        {
            int frame = Time.frameCount;
            if (frame != nowFrame)
            {
                nowFrame = frame;
                nowTicks = ZNet.instance != null ? ZNet.instance.GetTime().Ticks : long.MaxValue;
            }
            return nowTicks;
        }

        internal static void Add(Character fighter, Character opponent, long endTicks)
        {
            if (fighter == null || opponent == null) return;
            Partner[fighter.GetInstanceID()] = new Record { Opponent = opponent.GetInstanceID(), End = endTicks };
        }

        internal static void Remove(Character fighter)
        {
            if (object.ReferenceEquals(fighter, null)) return;
            Partner.Remove(fighter.GetInstanceID());
        }

        /// <summary>
        /// Drops the fighter's record, and the opponent's record too if it names the fighter, then
        /// stores the decline by ZDOID; an empty ID or a non-positive end skips storing it.
        /// </summary>
        internal static void Decline(Character fighter, ZDOID fighterId, Character opponent, ZDOID opponentId, long endTicks)
        {
            Remove(fighter);
            if (!object.ReferenceEquals(fighter, null) && !object.ReferenceEquals(opponent, null))
            {
                int oppKey = opponent.GetInstanceID();
                if (Partner.TryGetValue(oppKey, out Record r) && r.Opponent == fighter.GetInstanceID()) Partner.Remove(oppKey);
            }
            if (fighterId.IsNone() || opponentId.IsNone() || endTicks <= 0) return;
            Declines.Add(new Declined { Me = fighterId, Opponent = opponentId, End = endTicks });
        }

        /// <summary>
        /// Linear scan that matches only the exact window end, so a new fight between the same pair
        /// with a different FightEnd is not blocked.
        /// </summary>
        private static bool IsDeclined(ZDOID by, ZDOID attacker, long end)
        {
            for (int i = 0; i < Declines.Count; i++)
            {
                Declined d = Declines[i];
                if (d.End == end && d.Me == by && d.Opponent == attacker) return true;
            }
            return false;
        }

        internal static void Clear()
        {
            Partner.Clear();
            IncomingBuffer.Clear();
            Declines.Clear();
            nowFrame = -1;
        }

        // Pairs every living non-player creature whose fight window is open with its
        // opponent, and returns the pairs whose defender this peer owns.
        internal static List<Incoming> Rebuild()
        {
            Partner.Clear();
            IncomingBuffer.Clear();
            // Without a network or scene the map and the returned buffer are both left empty.
            if (ZNet.instance == null || ZNetScene.instance == null) return IncomingBuffer;
            long now = ZNet.instance.GetTime().Ticks;

            // Declines whose window has ended run out.
            for (int i = Declines.Count - 1; i >= 0; i--)
            {
                // Walks backwards so RemoveAt does not skip the entry after a removed one.
                if (Declines[i].End <= now) Declines.RemoveAt(i);
            }

            List<Character> all = Character.GetAllCharacters();
            for (int n = 0; n < all.Count; n++)
            {
                Character attacker = all[n];
                if (attacker == null || attacker.IsPlayer() || attacker.IsDead()) continue;
                ZNetView attackerView = Reflect.NView(attacker);
                if (attackerView == null || !attackerView.IsValid()) continue;
                ZDO attackerZdo = attackerView.GetZDO();
                if (attackerZdo.GetInt(ZdoKeys.FeedState, FeedStates.None) != FeedStates.Fighting) continue;
                long end = attackerZdo.GetLong(ZdoKeys.FightEnd, 0L);
                if (end <= now) continue;
                ZDOID defenderId = attackerZdo.GetZDOID(ZdoKeys.FightOpponent);
                if (defenderId.IsNone()) continue;
                // Looks up the defender as the one who declined and this creature as the attacker,
                // matching the Me/Opponent order that Decline stores.
                if (Declines.Count > 0 && IsDeclined(defenderId, attackerZdo.m_uid, end)) continue;
                GameObject defenderObject = ZNetScene.instance.FindInstance(defenderId);
                // Skips when the defender's object is not loaded on this peer.
                if (defenderObject == null) continue;
                Character defender = defenderObject.GetComponent<Character>();
                if (defender == null || defender.IsDead()) continue;

                int aId = attacker.GetInstanceID();
                int dId = defender.GetInstanceID();
                // Only the attacker's side is stored; two creatures attacking each other each
                // write their own record.
                Partner[aId] = new Record { Opponent = dId, End = end };

                ZNetView defenderView = Reflect.NView(defender);
                // Only pairs whose defender this peer owns are returned; the map still gets every
                // pair found.
                if (defenderView != null && defenderView.IsValid() && defenderView.IsOwner())
                {
                    IncomingBuffer.Add(new Incoming { Attacker = attacker, Defender = defender, AttackerZdo = attackerZdo });
                }
            }
            return IncomingBuffer;
        }
    }
}
