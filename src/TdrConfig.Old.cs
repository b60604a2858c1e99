/*
 * Binds the mod's settings into one BepInEx config file in seven sections, then turns five string
 * settings into parsed data. Species.Parse takes the creature lists and ranks, and ParseBiomes
 * fills the two biome dictionaries. Bind(ConfigFile) must run first: it stores the file the
 * generic Bind helper writes to, parses once, and only then subscribes each list entry so later
 * edits rerun Reparse. Readers use BiomeMultiplierFor and VisitChanceFor, which fall back to 1 and
 * 100 for biomes absent from the dictionaries, and can compare ListsVersion to see when the lists
 * were rebuilt.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;

namespace TheDeadRemain {

    /// <summary>
    /// Binds every setting of the mod and keeps the parsed list settings (species lists, biome
    /// tables) in step with their string values.
    /// </summary>
    internal static class TdrConfig {

        /// <summary>
        /// Section names begin with a number so that the config file and manager sort them in this
        /// order.
        /// </summary>
        private const string General = "1 - General";
        /// <summary>
        /// Sorting is by string, so each section's leading digit fixes its place. "9 - Debug" still
        /// lands last even though 7 and 8 are unused.
        /// </summary>
        private const string Caps = "2 - Caps";
        private const string Decay = "3 - Decay";
        private const string Birds = "4 - Birds";
        private const string Scavengers = "5 - Scavengers";
        private const string Competition = "6 - Competition";
        private const string Debug = "9 - Debug";

        /// <summary>
        /// Default for NeverCarcass. Entries such as Skeleton* or *_Summoned are patterns, read the
        /// way the CarcassCreatures description explains.
        /// </summary>
        internal const string DefaultNeverCarcass =
            "Player,Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader,StoneGolem,Abomination,"
            + "Skeleton*,Ghost,Wraith,Blob*,BlobElite,BlobTar,Surtling,Leech*,Serpent*,Charred*,Troll_Summoned,"
            + "*_Summoned,TentaRoot,Hatchling,Volture,Bat,Hare";

        /// <summary>
        /// Default for ScavengerRanks, given as Name:rank pairs. Only creatures matched here
        /// scavenge, and equal ranks such as Wolf:3 and Ulv:3 contest a carcass rather than
        /// displace each other.
        /// </summary>
        internal const string DefaultScavengerRanks =
            "Neck:1, Boar:2, Wolf:3, Ulv:3, Asksvin:3, Bjorn:4, Unbjorn:4";

        /// <summary>
        /// Parsed into BiomeMultipliers with no upper cap. With this default, Swamp maps to 1.25
        /// and an unlisted biome such as Plains reads as 1.
        /// </summary>
        internal const string DefaultBiomeMultipliers =
            "Mountain:0.5, DeepNorth:0.35, AshLands:1.5, Swamp:1.25";

        /// <summary>
        /// Parsed into VisitChances as percentages capped at 100. AshLands:0 and Ocean:0 are stored
        /// as 0, so scavengers never choose a carcass in those biomes, which differs from leaving a
        /// biome out (100).
        /// </summary>
        internal const string DefaultVisitChances =
            "Meadows:40, BlackForest:50, Swamp:30, Plains:35, Mistlands:10, AshLands:0, "
            + "DeepNorth:60, Mountain:50, Ocean:0";

        // Biome decay multipliers, rebuilt from BiomeDecayMultipliers by Reparse.
        internal static int ListsVersion = 1;
        /// <summary>
        /// Only biomes that parsed are listed here, and each value is clamped to at least 0. A
        /// missing biome means 1 (see BiomeMultiplierFor).
        /// </summary>
        internal static readonly Dictionary<Heightmap.Biome, float> BiomeMultipliers =
            new Dictionary<Heightmap.Biome, float>();

        /// <summary>
        /// Values are percentages clamped to 0..100. A missing biome means 100 (see
        /// VisitChanceFor).
        /// </summary>
        internal static readonly Dictionary<Heightmap.Biome, float> VisitChances =
            new Dictionary<Heightmap.Biome, float>();

        /// <summary>
        /// Set by Bind(ConfigFile) before any entry is bound. The private Bind helper dereferences
        /// it, so it must not run earlier.
        /// </summary>
        private static ConfigFile file;
        /// <summary>
        /// Counts up with each bind, so settings show in the manager in the order they are bound in
        /// Bind.
        /// </summary>
        private static int order;

        /// <summary>
        /// General section entries. Every ConfigEntry field stays null until Bind runs, so reading
        /// .Value before then throws.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> LifespanDays;
        public static ConfigEntry<LootMode> Loot;
        public static ConfigEntry<float> PickedLootFactor;
        public static ConfigEntry<string> CarcassCreatures;
        public static ConfigEntry<string> NeverCarcass;
        public static ConfigEntry<bool> CarcassesInWards;

        /// <summary>
        /// Caps section entries.
        /// </summary>
        public static ConfigEntry<int> MaxPerZone;
        public static ConfigEntry<int> MaxWorld;
        public static ConfigEntry<bool> LogCarcassCounts;
        public static ConfigEntry<float> CountLogMinutes;

        /// <summary>
        /// Decay section entries.
        /// </summary>
        public static ConfigEntry<float> FeedRatePerFeeder;
        public static ConfigEntry<bool> BirdsAffectDecay;
        public static ConfigEntry<float> BirdFeedWeight;
        public static ConfigEntry<string> BiomeDecayMultipliers;
        public static ConfigEntry<float> SettleTimeoutSeconds;

        /// <summary>
        /// Birds section entries.
        /// </summary>
        public static ConfigEntry<bool> EnableBirds;
        public static ConfigEntry<int> BirdsPerFlock;
        public static ConfigEntry<float> CircleHeight;
        public static ConfigEntry<float> CircleRadius;
        public static ConfigEntry<float> FlushRange;
        public static ConfigEntry<float> BirdScale;
        public static ConfigEntry<float> BirdsVisibleDistance;
        public static ConfigEntry<bool> BirdsAtNight;

        /// <summary>
        /// Scavengers section entries. ScavengerRanks and ScavengerVisitChance are strings that
        /// Reparse turns into usable data.
        /// </summary>
        public static ConfigEntry<bool> EnableScavengers;
        public static ConfigEntry<string> ScavengerRanks;
        public static ConfigEntry<float> ScavengeRange;
        public static ConfigEntry<string> ScavengerVisitChance;
        public static ConfigEntry<int> MaxFeeders;
        public static ConfigEntry<float> FeedingAlertMultiplier;
        public static ConfigEntry<float> InterruptRange;
        public static ConfigEntry<bool> ScavengersEatOwnKind;

        /// <summary>
        /// Competition section entries.
        /// </summary>
        public static ConfigEntry<bool> EnableContests;
        public static ConfigEntry<float> ContestCooldown;
        public static ConfigEntry<float> FightSeconds;
        public static ConfigEntry<float> WaitRadius;
        public static ConfigEntry<float> WaitTimeoutSeconds;

        /// <summary>
        /// Bound in the Competition section like the fields above, with a range of 0.05 to 1.
        /// </summary>
        public static ConfigEntry<float> ContestDamageMultiplier;

        /// <summary>
        /// Debug section entries.
        /// </summary>
        public static ConfigEntry<bool> VerboseLogging;
        public static ConfigEntry<bool> LogEvents;

        /// <summary>
        /// Must be called once with the plug-in's config file before anything reads an entry. The
        /// order of the Bind calls below is also the on-screen order in the configuration manager.
        /// </summary>
        public static void Bind(ConfigFile config) {
            // Stored first because every helper Bind call below writes into this file.
            file = config;

            // A null range means the entry has no acceptable-value constraint. That is the case
            // for the bools, the enum and the string lists.
            Enabled = Bind(General, "Enabled", true, "Master switch for new carcasses. Off = every new death "
                + "is a vanilla ragdoll again; carcasses already in the world run out their decay.", null);
            LifespanDays = Bind(General, "LifespanDays", 3f, "In-game days a carcass lasts when nothing feeds "
                + "on it (Fresh, Picked, Bones: one third each). Feeding makes it faster.", new AcceptableValueRange<float>(0.25f, 30f));
            Loot = Bind(General, "LootMode", LootMode.Harvest, "Harvest: the loot stays in the carcass until "
                + "you butcher it (E); a Picked carcass gives less, Bones nothing. Vanilla: the loot drops "
                + "beside the body at the usual moment and the body stays.", null);
            // The 0..1 range keeps the share a true fraction. At 0.5, a stack of 3 yields 1.5,
            // which the description says is rounded at random.
            PickedLootFactor = Bind(General, "PickedLootFactor", 0.5f, "Share of each loot stack a Picked "
                + "carcass still gives when butchered (rounded at random, so 1 item drops half the time).", new AcceptableValueRange<float>(0f, 1f));
            // "*" alone means every creature with a persistent ragdoll. A star inside a name is a
            // wildcard.
            CarcassCreatures = Bind(General, "CarcassCreatures", "*", "Creatures (prefab names or patterns, "
                + "comma separated) whose death leaves a carcass. * = every creature with a persistent "
                + "ragdoll. A * inside a name matches any run of characters (Troll*, *_Summoned).", null);
            // DefaultNeverCarcass is reused here, so the default list lives in one constant.
            NeverCarcass = Bind(General, "NeverCarcass", DefaultNeverCarcass, "Creatures that never leave a "
                + "carcass. Wins over CarcassCreatures. Players and bosses are always skipped.", null);
            CarcassesInWards = Bind(General, "CarcassesInWards", false, "Off = a creature that dies inside an "
                + "active ward leaves a vanilla ragdoll that vanishes as usual, so a base never becomes a charnel house.", null);

            MaxPerZone = Bind(Caps, "MaxPerZone", 8, "Carcasses in one 64 m zone. A new one past the cap sends "
                + "the oldest straight to Gone (its loot drops first).", new AcceptableValueRange<int>(1, 64));
            MaxWorld = Bind(Caps, "MaxWorld", 200, "Carcasses in the whole world (enforced by the server every "
                + "30 s). The oldest go first.", new AcceptableValueRange<int>(1, 5000));
            LogCarcassCounts = Bind(Caps, "LogCarcassCounts", false, "Log the carcass counts (loaded, server "
                + "index, total ZDOs, fullest zone) every CountLogMinutes.", null);
            CountLogMinutes = Bind(Caps, "CountLogMinutes", 5f, "Minutes between two count lines.", new AcceptableValueRange<float>(0.5f, 120f));

            FeedRatePerFeeder = Bind(Decay, "FeedRatePerFeeder", 1.5f, "Stages per in-game day that each feeding "
                + "scavenger adds on top of the time floor (one stage = one third of the carcass).", new AcceptableValueRange<float>(0f, 20f));
            BirdsAffectDecay = Bind(Decay, "BirdsAffectDecay", true, "Birds feeding on the ground also speed "
                + "decay (a small weight each).", null);
            BirdFeedWeight = Bind(Decay, "BirdFeedWeight", 0.15f, "One landed bird counts as this many ground "
                + "scavengers.", new AcceptableValueRange<float>(0f, 1f));
            // Free-form string with no range. ParseBiomes clamps each parsed value to at least 0
            // instead.
            BiomeDecayMultipliers = Bind(Decay, "BiomeDecayMultipliers", DefaultBiomeMultipliers, "Time-floor "
                + "multiplier per biome (Heightmap.Biome names), fixed when the carcass is made. Below 1 = "
                + "things keep longer. Unlisted biomes use 1.", null);
            SettleTimeoutSeconds = Bind(Decay, "SettleTimeoutSeconds", 20f, "A ragdoll still moving after this "
                + "many seconds is frozen where it is.", new AcceptableValueRange<float>(3f, 120f));

            EnableBirds = Bind(Birds, "EnableBirds", true, "A flock circles over every Fresh or Picked carcass "
                + "by day; birds land to feed and scatter when anything comes near. Visual only.", null);
            BirdsPerFlock = Bind(Birds, "BirdsPerFlock", 5, "Birds per flock (each flock is this +-1).", new AcceptableValueRange<int>(1, 12));
            CircleHeight = Bind(Birds, "CircleHeight", 22f, "Metres above the carcass the flock circles at.", new AcceptableValueRange<float>(5f, 80f));
            CircleRadius = Bind(Birds, "CircleRadius", 14f, "Radius of the circle in metres.", new AcceptableValueRange<float>(3f, 60f));
            FlushRange = Bind(Birds, "FlushRange", 15f, "Anything alive (player or creature) this close to the "
                + "carcass scatters the birds on the ground and stops new landings.", new AcceptableValueRange<float>(2f, 60f));
            BirdScale = Bind(Birds, "BirdScale", 1f, "Bird size multiplier.", new AcceptableValueRange<float>(0.25f, 4f));
            BirdsVisibleDistance = Bind(Birds, "BirdsVisibleDistance", 180f, "Flocks farther than this from the "
                + "camera are hidden and not updated.", new AcceptableValueRange<float>(30f, 1000f));
            BirdsAtNight = Bind(Birds, "BirdsAtNight", false, "Keep flocks over carcasses at night too.", null);

            EnableScavengers = Bind(Scavengers, "EnableScavengers", true, "Wolves, boars, bears and the like walk "
                + "to a nearby carcass and feed on it when they are not hunting.", null);
            ScavengerRanks = Bind(Scavengers, "ScavengerRanks", DefaultScavengerRanks, "Creature:rank pairs, "
                + "comma separated. Only listed creatures scavenge. A higher rank displaces a lower one; "
                + "equal ranks fight. Names may use * patterns.", null);
            ScavengeRange = Bind(Scavengers, "ScavengeRange", 40f, "Metres a scavenger looks for a carcass.", new AcceptableValueRange<float>(5f, 150f));
            // Free-form string as well. ParseBiomes clamps each percentage to 0..100.
            ScavengerVisitChance = Bind(Scavengers, "ScavengerVisitChance", DefaultVisitChances, "Biome:percent "
                + "pairs (Heightmap.Biome names, the carcass's biome): the chance that a scavenger in range "
                + "goes to that carcass at all. Rolled once per scavenger and carcass, so one that passes "
                + "keeps coming back and one that fails never comes. Unlisted biomes use 100.", null);
            MaxFeeders = Bind(Scavengers, "MaxFeeders", 4, "Scavengers feeding on one carcass at once; more "
                + "arrivals contest it.", new AcceptableValueRange<int>(1, 12));
            FeedingAlertMultiplier = Bind(Scavengers, "FeedingAlertMultiplier", 0.35f, "A feeding scavenger sees "
                + "and hears only this share of its usual range (distracted).", new AcceptableValueRange<float>(0.05f, 1f));
            InterruptRange = Bind(Scavengers, "InterruptRange", 8f, "A player this close to a feeding or "
                + "approaching scavenger makes it attack at once.", new AcceptableValueRange<float>(1f, 40f));
            ScavengersEatOwnKind = Bind(Scavengers, "ScavengersEatOwnKind", false, "Let a creature feed on a "
                + "carcass of its own species.", null);

            EnableContests = Bind(Competition, "EnableContests", true, "Equal-rank scavengers fight over a full carcass.", null);
            ContestCooldown = Bind(Competition, "ContestCooldown", 20f, "Real seconds between two contests at one carcass.", new AcceptableValueRange<float>(1f, 600f));
            FightSeconds = Bind(Competition, "FightSeconds", 10f, "Real seconds a contest lasts before both sides stand down.", new AcceptableValueRange<float>(2f, 120f));
            WaitRadius = Bind(Competition, "WaitRadius", 10f, "Metres from the carcass where a displaced or "
                + "lower-rank scavenger waits.", new AcceptableValueRange<float>(3f, 60f));
            WaitTimeoutSeconds = Bind(Competition, "WaitTimeoutSeconds", 90f, "Real seconds a waiting scavenger "
                + "waits before it gives up.", new AcceptableValueRange<float>(5f, 900f));
            ContestDamageMultiplier = Bind(Competition, "ContestDamageMultiplier", 0.25f, "Damage one contest "
                + "fighter does to the other. 1 = vanilla (two wolves settle it in one or two bites); lower = "
                + "a longer fight that usually ends with both alive. Hits on anything else are untouched.", new AcceptableValueRange<float>(0.05f, 1f));

            VerboseLogging = Bind(Debug, "VerboseLogging", false, "Extra log lines while testing.", null);
            LogEvents = Bind(Debug, "LogEvents", false, "One '[tdr]' info line per carcass create, stage change, gone, "
                + "cap, butcher, feed and contest in LogOutput.log (for scripted tests).", null);

            // Parse the lists once before hooking change events. Otherwise the dictionaries and
            // species lists stay empty until someone edits a setting.
            Reparse();
            // All five list entries share one handler. Editing any of them rebuilds every parsed
            // list, not only the one that changed.
            CarcassCreatures.SettingChanged += OnListChanged;
            NeverCarcass.SettingChanged += OnListChanged;
            ScavengerRanks.SettingChanged += OnListChanged;
            BiomeDecayMultipliers.SettingChanged += OnListChanged;
            ScavengerVisitChance.SettingChanged += OnListChanged;
        }

        /// <summary>
        /// Sender and arguments are ignored, because a full Reparse does not need to know which
        /// entry changed.
        /// </summary>
        private static void OnListChanged(object sender, EventArgs args) { Reparse(); }

        /// <summary>
        /// Rebuilds every parsed list from its current string. If one list throws, the lists after
        /// it are not rebuilt and the error is logged only once. ListsVersion still goes up either
        /// way, so anything keyed on it refreshes.
        /// </summary>
        internal static void Reparse() {
            try {
                // Species rules are parsed first. If this throws, neither ParseBiomes call runs,
                // so both dictionaries keep their previous contents rather than being cleared.
                Species.Parse(CarcassCreatures.Value, NeverCarcass.Value, ScavengerRanks.Value);
                // float.MaxValue as the cap leaves only the lower clamp at 0 in effect.
                // "AshLands:1.5" is stored as 1.5.
                ParseBiomes(BiomeDecayMultipliers.Value, BiomeMultipliers, "BiomeDecayMultipliers", float.MaxValue);
                // A visit chance is a percentage, so it is capped at 100. Biome multipliers have
                // no practical upper limit.
                ParseBiomes(ScavengerVisitChance.Value, VisitChances, "ScavengerVisitChance", 100f);
            } catch (Exception e) {
                Plugin.LogOnce("config-parse", "The Dead Remain: could not parse a list setting (" + e.Message + ").");
            }
            // Bumped on every reparse, failed ones included. Readers that cache per version see
            // the change on their next check.
            ListsVersion++;
        }

        /// <summary>
        /// Lookup with a neutral fallback. With the defaults, Swamp gives 1.25, and Meadows, which
        /// is not listed, gives 1.
        /// </summary>
        internal static float BiomeMultiplierFor(Heightmap.Biome biome) {
            float value; return BiomeMultipliers.TryGetValue(biome, out value) ? value : 1f;
        }

        /// <summary>
        /// Returns a percentage from 0 to 100, not a fraction. With the defaults, Mistlands gives
        /// 10, and a biome the setting omits gives 100.
        /// </summary>
        internal static float VisitChanceFor(Heightmap.Biome biome) {
            float value;
            return VisitChances.TryGetValue(biome, out value) ? value : 100f;
        }

        /// <summary>
        /// Clears the target first, so an entry removed from the setting really goes away. Entries
        /// may be split by commas or semicolons. A malformed entry is warned about and skipped, and
        /// the rest still apply. Values are clamped to [0, max], so "Swamp:-2" becomes 0. A biome
        /// listed twice keeps its last value.
        /// </summary>
        private static void ParseBiomes(string text, Dictionary<Heightmap.Biome, float> target, string key, float max) {
            // Clearing comes before the empty check, so an empty setting empties the dictionary
            // and every biome falls back to its default.
            target.Clear();
            // Null or empty text leaves the target empty, and no warning is logged.
            if (string.IsNullOrEmpty(text)) return;
            // Both separators are accepted, so "Swamp:1.25; Plains:2" yields two entries.
            foreach (string entry in text.Split(',', ';')) {
                string part = entry.Trim();
                // Blank pieces are skipped silently. A trailing comma, as in "Swamp:1.25,",
                // produces an empty last piece that is dropped without a warning.
                if (part.Length == 0) continue;
                // Only the first colon splits the name from the value. In "Swamp:1:2" the value
                // text "1:2" fails TryFloat, so the entry is warned about and skipped.
                int colon = part.IndexOf(':');
                Heightmap.Biome biome;
                float value;
                // The colon must come after at least one character, so ":0.5" with no biome name
                // is rejected.
                if (colon <= 0 || !TryBiome(part.Substring(0, colon).Trim(), out biome) || !TryFloat(part.Substring(colon + 1), out value)) {
                    // If Plugin.Log is null, the warning is dropped, but the entry is still
                    // ignored.
                    if (Plugin.Log != null) Plugin.Log.LogWarning("The Dead Remain: " + key + " entry '" + part + "' is not Biome:number (ignored).");
                    continue;
                }
                // Values are clamped to the range 0..max. For example, "Meadows:150" in
                // ScavengerVisitChance is stored as 100, and "Mountain:0.5" in the multipliers is
                // stored as 0.5.
                target[biome] = Math.Min(Math.Max(0f, value), max);
            }
        }

        /// <summary>
        /// Enum.Parse throws on an empty or unknown name, and the catch turns that into false.
        /// </summary>
        private static bool TryBiome(string name, out Heightmap.Biome biome) {
            // An out parameter must be assigned on every path, including the one through the
            // catch, so it gets a default first.
            biome = default(Heightmap.Biome);
            // Biome names are matched case-insensitively. A numeric string also parses, because
            // that is how Enum.Parse works.
            try { biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name, true); return true; }
            catch { return false; }
        }

        /// <summary>
        /// Trims first, so "Swamp: 0.5" parses. NumberStyles.Float allows a sign, a decimal point
        /// and an exponent, but no thousands separators.
        /// </summary>
        internal static bool TryFloat(string text, out float value) {
            // The invariant culture makes "0.5" read the same on machines that use a decimal
            // comma.
            return float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// The description and range are wrapped in a ConfigDescription that also carries manager
        /// attributes. T must be a type the BepInEx config file can store, such as bool, int,
        /// float, string or an enum like LootMode.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(string section, string key, T value, string description, AcceptableValueBase range) {
            // Each bind gets a lower Order than the one before it (1000, 999, …), so the
            // configuration manager lists keys top to bottom in bind order.
            return file.Bind(section, key, value, new ConfigDescription(description, range, new ConfigurationManagerAttributes { Order = 1000 - order++ }));
        }
    }
}
