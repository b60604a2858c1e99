/*
 * Parses a comma-separated list of name patterns into buckets chosen by where '*' appears, then
 * tests names against them case-insensitively. Matches checks the buckets in order: exact, prefix,
 * suffix, contains, then glob, and returns on the first hit. Empty text gives an empty set that
 * matches nothing.
 */
using System;
using System.Collections.Generic;

namespace TheDeadRemain;

internal sealed class PatternSet
{
    private readonly HashSet<string> exact = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    private readonly List<string> prefixes = new List<string>();
    private readonly List<string> suffixes = new List<string>();
    private readonly List<string> contains = new List<string>();
    private readonly List<string> globs = new List<string>();

    /// <summary>
    /// Duplicate exact names are stored once; duplicates in the other buckets are counted each
    /// time.
    /// </summary>
    internal int Count => exact.Count + prefixes.Count + suffixes.Count + contains.Count + globs.Count;

    internal static PatternSet Parse(string text)
    {
        var set = new PatternSet();
        if (string.IsNullOrEmpty(text))
        {
            return set;
        }

        foreach (var raw in text.Split(','))
        {
            var pattern = raw.Trim();
            if (pattern.Length == 0)
            {
                continue;
            }

            // The star flags are read before trimming. For example, "Troll*" becomes a prefix,
            // "*Troll" a suffix, "*ll*" a contains entry, and "Gob*Shaman" a glob. A lone "*" has
            // an empty core and is skipped.
            var leading = pattern[0] == '*';
            var trailing = pattern[pattern.Length - 1] == '*';
            var core = pattern.Trim('*');
            if (core.Length == 0)
            {
                continue;
            }

            if (core.IndexOf('*') >= 0)
            {
                // The whole pattern, outer stars included, is kept so GlobMatch can tell whether
                // it is anchored at either end.
                set.globs.Add(pattern);
            }
            else if (leading && trailing)
            {
                set.contains.Add(core);
            }
            else if (trailing)
            {
                set.prefixes.Add(core);
            }
            else if (leading)
            {
                set.suffixes.Add(core);
            }
            else
            {
                set.exact.Add(core);
            }
        }

        return set;
    }

    internal bool Matches(string name)
    {
        if (string.IsNullOrEmpty(name))
        {
            return false;
        }

        if (exact.Contains(name))
        {
            return true;
        }

        for (var index = 0; index < prefixes.Count; index++)
        {
            if (name.StartsWith(prefixes[index], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        for (var index = 0; index < suffixes.Count; index++)
        {
            if (name.EndsWith(suffixes[index], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        for (var index = 0; index < contains.Count; index++)
        {
            if (name.IndexOf(contains[index], StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return true;
            }
        }

        for (var index = 0; index < globs.Count; index++)
        {
            if (GlobMatch(globs[index], name))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Splitting on '*' gives the literal pieces. The first piece must be a prefix, middle pieces
    /// must appear left to right after the previous one, and the last piece must be a suffix. Empty
    /// pieces from leading, trailing or doubled stars are skipped.
    /// </summary>
    private static bool GlobMatch(string pattern, string name)
    {
        var parts = pattern.Split('*');
        var at = 0;
        for (var index = 0; index < parts.Length; index++)
        {
            var part = parts[index];
            if (part.Length == 0)
            {
                continue;
            }

            if (index == 0)
            {
                if (!name.StartsWith(part, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                at = part.Length;
                continue;
            }

            if (index == parts.Length - 1)
            {
                // The length check stops the suffix from reusing characters already consumed. For
                // "ab*ba" against "aba", at is 2 and 3 − 2 = 1 < 2, so there is no match.
                return name.Length - part.Length >= at
                    && name.EndsWith(part, StringComparison.OrdinalIgnoreCase);
            }

            var found = name.IndexOf(part, at, StringComparison.OrdinalIgnoreCase);
            if (found < 0)
            {
                return false;
            }

            at = found + part.Length;
        }

        // This is reached when the last piece is empty, i.e. the pattern ends in '*'. For example,
        // "Gob*Sha*" on "GoblinShamanX" passes here.
        return parts.Length > 1 || at == name.Length;
    }
}
