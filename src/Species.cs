using System.Collections.Generic;
using UnityEngine;

namespace TheDeadRemain
{
    // The single answer to "does this kill make a body". Three config settings decide:
    //
    //  1. CarcassCreatures -- the patterns of species that leave a carcass. "*" is every creature.
    //  2. NeverCarcass     -- every species listed here is never one, whatever CarcassCreatures
    //     says: NeverCarcass wins.
    //  3. ScavengerRanks   -- "Creature:rank" rules picking a rank tier; first match wins.
    internal static class Species
    {
        private static PatternSet carcassSet = new PatternSet();
        private static PatternSet neverSet = new PatternSet();
        private static bool carcassAll;

        /// <summary>
        /// "All" is reported as -1, because the lone "*" is kept outside the PatternSet.
        /// </summary>
        internal static int CarcassPatternCount { get { return carcassAll ? -1 : carcassSet.Count; } } // -1 = "all"
        internal static int NeverPatternCount { get { return neverSet.Count; } }
        internal static int RankRuleCount { get { return Ranks.Count; } }

        internal static void Parse(string carcassCreatures, string neverCarcass, string scavengerRanks)
        {
            // A lone "*" is checked separately because PatternSet.Parse drops it.
            carcassAll = HasLoneStar(carcassCreatures);
            carcassSet = PatternSet.Parse(carcassCreatures);
            neverSet = PatternSet.Parse(neverCarcass);
            ParseRanks(scavengerRanks);
            // Both caches are cleared, since the lists they were built from have changed.
            CarcassCache.Clear();
            RankCache.Clear();
        }

        // The answer depends only on the name and the two lists, so it is cached per name;
        // Parse() and a change of the lists version clear it.
        internal static bool IsCarcassSpecies(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return false;
            Refresh();
            bool cached;
            if (CarcassCache.TryGetValue(prefab, out cached)) return cached;
            // NeverCarcass is checked last and always overrides, even against "*".
            cached = (carcassAll || carcassSet.Matches(prefab)) && !neverSet.Matches(prefab);
            CarcassCache[prefab] = cached;
            return cached;
        }

        internal static int RankOf(string prefab)
        {
            if (string.IsNullOrEmpty(prefab)) return 0;
            Refresh();
            int cached;
            if (RankCache.TryGetValue(prefab, out cached)) return cached;
            int rank = 0;
            for (int i = 0; i < Ranks.Count; i++)
            {
                // Rules are tried in the order written. The first match wins, and no match gives
                // rank 0.
                if (!Ranks[i].Key.Matches(prefab)) continue;
                rank = Ranks[i].Value;
                break;
            }
            RankCache[prefab] = rank;
            return rank;
        }

        internal static string PrefabName(Character character)
        {
            return character != null ? Utils.GetPrefabName(character.gameObject) : "";
        }

        private static readonly List<KeyValuePair<PatternSet, int>> Ranks = new List<KeyValuePair<PatternSet, int>>();
        private static readonly Dictionary<string, bool> CarcassCache = new Dictionary<string, bool>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, int> RankCache = new Dictionary<string, int>(System.StringComparer.OrdinalIgnoreCase);
        private static int cacheVersion = -1;

        private static void Refresh()
        {
            // TdrConfig.ListsVersion changing clears the caches even without a call to Parse.
            if (cacheVersion == TdrConfig.ListsVersion) return;
            cacheVersion = TdrConfig.ListsVersion;
            CarcassCache.Clear();
            RankCache.Clear();
        }

        private static bool HasLoneStar(string text)
        {
            if (string.IsNullOrEmpty(text)) return false;
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++) if (parts[i].Trim() == "*") return true;
            return false;
        }

        // "Greyling:1, Troll:2" -> ordered rules; ',' and ';' both separate entries.
        private static void ParseRanks(string text)
        {
            Ranks.Clear();
            if (string.IsNullOrEmpty(text)) return;
            string[] items = text.Split(new char[] { ',', ';' });
            for (int i = 0; i < items.Length; i++)
            {
                string item = items[i].Trim();
                if (item.Length == 0) continue;
                // The last colon is used, so the pattern part may itself contain colons.
                int colon = item.LastIndexOf(':');
                float number;
                // A missing name, a value that is not a number, or a rank below 1 rejects the
                // entry.
                if (colon <= 0 || !TdrConfig.TryFloat(item.Substring(colon + 1), out number) || number < 1f)
                {
                    if (Plugin.Log != null) Plugin.Log.LogWarning("The Dead Remain: ScavengerRanks entry '" + item + "' is not Creature:rank (ignored).");
                    continue;
                }
                // Fractional ranks are truncated, so "Troll:2.7" gives rank 2.
                Ranks.Add(new KeyValuePair<PatternSet, int>(PatternSet.Parse(item.Substring(0, colon).Trim()), (int)number));
            }
        }
    }
}
