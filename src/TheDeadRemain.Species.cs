/*
 * Decides from parsed config lists whether a creature prefab leaves a carcass and what scavenger
 * rank it has. Parse rebuilds the pattern sets and rank rules. The per-prefab answers are cached
 * case-insensitively, and the caches are cleared whenever Parse runs or Refresh sees
 * TdrConfig.ListsVersion change.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain;

internal static class Species
{
    private static PatternSet carcassSet = new PatternSet();
    private static PatternSet neverSet = new PatternSet();
    private static bool carcassAll;

    private static readonly List<KeyValuePair<PatternSet, int>> Ranks = new List<KeyValuePair<PatternSet, int>>();

    private static readonly Dictionary<string, bool> CarcassCache
        = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

    private static readonly Dictionary<string, int> RankCache
        = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Starting at -1 makes the first Refresh sync to the current version and clear the caches.
    /// </summary>
    private static int cacheVersion = -1;

    /// <summary>
    /// Returns -1 when a lone '*' means every creature, since the pattern set itself skips that
    /// token.
    /// </summary>
    internal static int CarcassPatternCount => carcassAll ? -1 : carcassSet.Count;

    internal static int NeverPatternCount => neverSet.Count;

    internal static int RankRuleCount => Ranks.Count;

    internal static void Parse(string carcassCreatures, string neverCarcass, string scavengerRanks)
    {
        // PatternSet.Parse drops a lone '*', so the match-all case has to be detected separately
        // here.
        carcassAll = HasLoneStar(carcassCreatures);
        carcassSet = PatternSet.Parse(carcassCreatures);
        neverSet = PatternSet.Parse(neverCarcass);
        ParseRanks(scavengerRanks);
        CarcassCache.Clear();
        RankCache.Clear();
    }

    internal static bool IsCarcassSpecies(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return false;
        }

        Refresh();
        bool cached;
        if (CarcassCache.TryGetValue(prefab, out cached))
        {
            return cached;
        }

        // A match in the never list overrides both the wildcard and the carcass patterns.
        cached = (carcassAll || carcassSet.Matches(prefab)) && !neverSet.Matches(prefab);
        CarcassCache[prefab] = cached;
        return cached;
    }

    internal static int RankOf(string prefab)
    {
        if (string.IsNullOrEmpty(prefab))
        {
            return 0;
        }

        Refresh();
        int rank;
        if (RankCache.TryGetValue(prefab, out rank))
        {
            return rank;
        }

        rank = 0;
        // The first rule that matches wins, in the order the entries were written; a prefab with
        // no matching rule gets rank 0.
        for (var index = 0; index < Ranks.Count; index++)
        {
            if (Ranks[index].Key.Matches(prefab))
            {
                rank = Ranks[index].Value;
                break;
            }
        }

        RankCache[prefab] = rank;
        return rank;
    }

    internal static string PrefabName(Character character)
    {
        return character != null ? Utils.GetPrefabName(character.gameObject) : "";
    }

    private static void Refresh()
    {
        if (cacheVersion == TdrConfig.ListsVersion)
        {
            return;
        }

        cacheVersion = TdrConfig.ListsVersion;
        CarcassCache.Clear();
        RankCache.Clear();
    }

    private static bool HasLoneStar(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        foreach (var token in text.Split(','))
        {
            if (token.Trim() == "*")
            {
                return true;
            }
        }

        return false;
    }

    private static void ParseRanks(string text)
    {
        Ranks.Clear();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // Entries are split on commas or semicolons, so each key holds a single pattern; for
        // example, "Wolf*:2" gives a prefix rule for Wolf with rank 2.
        foreach (var raw in text.Split(new[] { ',', ';' }))
        {
            var entry = raw.Trim();
            if (entry.Length == 0)
            {
                continue;
            }

            // The last colon is used. A result of 0 or below means either no colon or an empty
            // name, and such entries are rejected.
            var sep = entry.LastIndexOf(':');
            float rank;
            if (sep <= 0 || !TdrConfig.TryFloat(entry.Substring(sep + 1), out rank) || rank < 1f)
            {
                if (Plugin.Log != null)
                {
                    Plugin.Log.LogWarning("The Dead Remain: ScavengerRanks entry '" + entry + "' is not Creature:rank (ignored).");
                }

                continue;
            }

            // The cast truncates fractions, so "Troll:2.7" gets rank 2; values below 1 were
            // already rejected above.
            Ranks.Add(new KeyValuePair<PatternSet, int>(
                PatternSet.Parse(entry.Substring(0, sep).Trim()),
                (int)rank));
        }
    }
}
