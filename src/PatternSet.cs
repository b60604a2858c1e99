/*
 * Parses a comma-separated list into exact names, prefixes, suffixes, substrings and inner-star
 * globs, then tests a name against them case-insensitively. Parse is the only way to build a
 * populated set. Matches tries the hash lookup first, then each list in that order, and stops at
 * the first hit.
 */
using System;
using System.Collections.Generic;

namespace TheDeadRemain
{
    // A comma-separated pattern list like "Creature, Creature*, *bear*" -- split into five fast sets.
    // Case-insensitive, because prefab names are written every which way.
    internal sealed class PatternSet
    {
        private readonly HashSet<string> exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> prefixes = new List<string>();
        private readonly List<string> suffixes = new List<string>();
        private readonly List<string> contains = new List<string>();
        private readonly List<string> globs = new List<string>();

        /// <summary>
        /// Counts parsed rules, not distinct names: duplicate exact entries collapse in the hash
        /// set, while a duplicate in any list is counted twice.
        /// </summary>
        internal int Count { get { return exact.Count + prefixes.Count + suffixes.Count + contains.Count + globs.Count; } }

        internal static PatternSet Parse(string text)
        {
            var set = new PatternSet();
            if (string.IsNullOrEmpty(text)) return set;
            string[] parts = text.Split(',');
            for (int i = 0; i < parts.Length; i++)
            {
                string item = parts[i].Trim();
                if (item.Length == 0) continue;
                // The star flags are read from the untrimmed item, so "*bear*" gives body "bear"
                // with both flags set and lands in contains.
                bool leading = item[0] == '*';
                bool trailing = item[item.Length - 1] == '*';
                string body = item.Trim('*');
                if (body.Length == 0) continue; // a lone "*" is not a rule here; callers check for it separately
                // A star left inside the body, as in "Cre*ture", makes the whole item a glob for
                // GlobMatch, outer stars included.
                if (body.IndexOf('*') >= 0) set.globs.Add(item);
                else if (leading && trailing) set.contains.Add(body);
                else if (trailing) set.prefixes.Add(body);
                else if (leading) set.suffixes.Add(body);
                else set.exact.Add(body);
            }
            return set;
        }

        internal bool Matches(string name)
        {
            if (string.IsNullOrEmpty(name)) return false;
            if (exact.Contains(name)) return true;
            for (int i = 0; i < prefixes.Count; i++)
                if (name.StartsWith(prefixes[i], StringComparison.OrdinalIgnoreCase)) return true;
            for (int i = 0; i < suffixes.Count; i++)
                if (name.EndsWith(suffixes[i], StringComparison.OrdinalIgnoreCase)) return true;
            for (int i = 0; i < contains.Count; i++)
                if (name.IndexOf(contains[i], StringComparison.OrdinalIgnoreCase) >= 0) return true;
            for (int i = 0; i < globs.Count; i++)
                if (GlobMatch(globs[i], name)) return true;
            return false;
        }

        private static bool GlobMatch(string pattern, string name)
        {
            // An empty first piece means the pattern had a leading star, so that case skips the
            // start anchor.
            string[] pieces = pattern.Split('*');
            int cursor = 0;
            for (int i = 0; i < pieces.Length; i++)
            {
                string piece = pieces[i];
                if (piece.Length == 0) continue; // double * etc.
                if (i == 0)
                {
                    if (!name.StartsWith(piece, StringComparison.OrdinalIgnoreCase)) return false;
                    cursor = piece.Length;
                }
                else if (i == pieces.Length - 1)
                {
                    // The last piece must end the name without overlapping text already consumed.
                    // "Cre*ture" on "Creature" gives 8 - 4 = 4 >= 3, which is a match.
                    return name.EndsWith(piece, StringComparison.OrdinalIgnoreCase) && name.Length - piece.Length >= cursor;
                }
                else
                {
                    // Each middle piece takes its leftmost occurrence at or after the cursor.
                    int found = name.IndexOf(piece, cursor, StringComparison.OrdinalIgnoreCase);
                    if (found < 0) return false;
                    cursor = found + piece.Length;
                }
            }
            // Every stored glob contains a star, so pieces has at least two entries. Reaching this
            // line therefore returns true, as with a trailing star whose empty last piece was
            // skipped.
            return pieces.Length > 1 || cursor == name.Length;
        }
    }
}
