/*
 * Declares and binds every BepInEx setting of the mod, then turns the free-text list settings into
 * lookup data other code reads. Bind(ConfigFile) must run first: it stores the file, creates each
 * entry through the generic helper in display order, and parses the list settings once. After
 * that, it hooks the five list entries so that any edit calls Reparse again. Reparse fills the
 * species lists and the two biome dictionaries, then raises ListsVersion. BiomeMultiplierFor and
 * VisitChanceFor read those dictionaries and fall back to 1 and 100 for biomes that are not
 * listed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace TheDeadRemain
{
    // Every tunable setting of the mod. Ranges become sliders and dropdowns in
    // the configuration manager.
    internal static class TdrConfig
    {
        /// <summary>
        /// Each section string is both the heading in the config file and half of every entry's
        /// identity, together with its key. Renaming one means values saved under the old heading
        /// no longer match, so those entries start from their defaults.
        /// </summary>
        private const string General = "1 - General";
        private const string Caps = "2 - Caps";
        private const string Decay = "3 - Decay";
        private const string Birds = "4 - Birds";
        private const string Scavengers = "5 - Scavengers";
        private const string Competition = "6 - Competition";
        private const string Dragging = "7 - Dragging";
        /// <summary>
        /// Unlike the other section names, this one is internal, so code outside this class can
        /// name the Keys section.
        /// </summary>
        internal const string Keys = "8 - Keys";
        private const string Debug = "9 - Debug";

        /// <summary>
        /// Internal so the default can be referenced outside this class. It is only the initial
        /// value: a user's edited NeverCarcass string replaces it entirely rather than adding to
        /// it.
        /// </summary>
        internal const string DefaultNeverCarcass =
            "Player,Eikthyr,gd_king,Bonemass,Dragon,GoblinKing,SeekerQueen,Fader,StoneGolem,"
            + "Abomination,Skeleton*,Ghost,Wraith,Blob*,BlobElite,BlobTar,Surtling,Leech*,Serpent*,Charred*,"
            + "Troll_Summoned,*_Summoned,TentaRoot,Hatchling,Volture,Bat,Hare";

        /// <summary>
        /// Creature:rank pairs. Reparse passes this text to Species.Parse together with the two
        /// creature lists.
        /// </summary>
        internal const string DefaultScavengerRanks =
            "Neck:1, Boar:2, Wolf:3, Ulv:3, Asksvin:3, Bjorn:4, Unbjorn:4";

        /// <summary>
        /// Parsed by ParseBiomes. With this default, BiomeMultiplierFor returns 0.5 for Mountain
        /// and 1 for any biome left out, such as Meadows.
        /// </summary>
        internal const string DefaultBiomeMultipliers =
            "Mountain:0.5, DeepNorth:0.35, AshLands:1.5, Swamp:1.25";

        /// <summary>
        /// Percent values that ParseBiomes clamps to 0..100. With this default, VisitChanceFor
        /// returns 0 for Ocean and AshLands, and 100 for a biome not listed.
        /// </summary>
        internal const string DefaultVisitChances =
            "Meadows:40, BlackForest:50, Swamp:30, Plains:35, Mistlands:10, AshLands:0, DeepNorth:60, Mountain:50, Ocean:0";

        /// <summary>
        /// Assigned first thing in Bind(ConfigFile). The generic Bind helper reads it, so calling
        /// the helper before that would hit a null file.
        /// </summary>
        private static ConfigFile file;
        /// <summary>
        /// Counts the entries bound so far. Each helper call lowers the next entry's display Order
        /// by one.
        /// </summary>
        private static int order;

        /// <summary>
        /// Every entry field stays null until Bind(ConfigFile) assigns it, so reading .Value any
        /// earlier throws a NullReferenceException.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<float> LifespanDays;
        public static ConfigEntry<LootMode> Loot;
        public static ConfigEntry<float> PickedLootFactor;
        public static ConfigEntry<string> CarcassCreatures;
        public static ConfigEntry<string> NeverCarcass;
        public static ConfigEntry<bool> CarcassesInWards;
        public static ConfigEntry<int> MaxPerZone;
        public static ConfigEntry<int> MaxWorld;
        public static ConfigEntry<bool> LogCarcassCounts;
        public static ConfigEntry<float> CountLogMinutes;
        public static ConfigEntry<float> FeedRatePerFeeder;
        public static ConfigEntry<bool> BirdsAffectDecay;
        public static ConfigEntry<float> BirdFeedWeight;
        public static ConfigEntry<string> BiomeDecayMultipliers;
        public static ConfigEntry<float> SettleTimeoutSeconds;
        public static ConfigEntry<bool> EnableBirds;
        public static ConfigEntry<int> BirdsPerFlock;
        public static ConfigEntry<float> CircleHeight;
        public static ConfigEntry<float> CircleRadius;
        public static ConfigEntry<float> FlushRange;
        public static ConfigEntry<float> BirdScale;
        public static ConfigEntry<float> BirdsVisibleDistance;
        public static ConfigEntry<bool> BirdsAtNight;
        public static ConfigEntry<bool> BirdsKillable;
        public static ConfigEntry<int> MinFeathersPerBird;
        public static ConfigEntry<float> SneakFlushRange;
        public static ConfigEntry<bool> EnableScavengers;
        public static ConfigEntry<string> ScavengerRanks;
        public static ConfigEntry<float> ScavengeRange;
        public static ConfigEntry<string> ScavengerVisitChance;
        public static ConfigEntry<int> MaxFeeders;
        public static ConfigEntry<float> FeedingAlertMultiplier;
        public static ConfigEntry<float> InterruptRange;
        public static ConfigEntry<bool> ScavengersEatOwnKind;
        public static ConfigEntry<bool> EnableContests;
        public static ConfigEntry<float> ContestCooldown;
        public static ConfigEntry<float> FightSeconds;
        public static ConfigEntry<float> WaitRadius;
        public static ConfigEntry<float> WaitTimeoutSeconds;
        public static ConfigEntry<float> ContestDamageMultiplier;
        public static ConfigEntry<bool> EnableDragging;
        public static ConfigEntry<DragMode> Drag;
        public static ConfigEntry<float> DragMaxSize;
        public static ConfigEntry<float> DragSpeedSmall;
        public static ConfigEntry<float> DragSpeedLarge;
        public static ConfigEntry<float> DragBreakDistance;
        public static ConfigEntry<float> DragSyncHz;
        public static ConfigEntry<bool> DragIntoWards;
        public static ConfigEntry<bool> DragBloodTrail;
        public static ConfigEntry<int> DragBloodMaxDrops;
        public static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> ButcherKey;
        public static ConfigEntry<BepInEx.Configuration.KeyboardShortcut> PickUpKey;
        public static ConfigEntry<bool> VerboseLogging;
        public static ConfigEntry<bool> LogEvents;

        // Bumped by Reparse().
        internal static int ListsVersion = 1;
        /// <summary>
        /// Maps each biome to its decay multiplier. The instance is never replaced, only cleared
        /// and refilled by ParseBiomes, so a reference held elsewhere sees the new contents.
        /// </summary>
        internal static readonly Dictionary<Heightmap.Biome, float> BiomeMultipliers =
            new Dictionary<Heightmap.Biome, float>();
        /// <summary>
        /// Maps each biome to its visit percentage, refilled the same way. Every stored value lies
        /// between 0 and 100.
        /// </summary>
        internal static readonly Dictionary<Heightmap.Biome, float> VisitChances =
            new Dictionary<Heightmap.Biome, float>();

        /// <summary>
        /// Binds every entry in the order it should be displayed, then parses the list settings
        /// once. Finally it subscribes to the five list entries so that later edits rebuild the
        /// parsed data.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            // Has to precede all the Bind calls below, because the helper binds through this
            // field.
            file = config;
            Enabled = Bind(General, "Enabled", true, "Master switch for new carcasses. Off = every new death is a vanilla ragdoll again; carcasses already in the world run out their decay.");
            LifespanDays = Bind(General, "LifespanDays", 3f, "In-game days a carcass lasts when nothing feeds on it (Fresh, Picked, Bones: one third each). Feeding makes it faster.", new AcceptableValueRange<float>(0.25f, 30f));
            Loot = Bind(General, "LootMode", LootMode.Harvest, "Harvest: the loot stays in the carcass until you butcher it (E); a Picked carcass gives less, Bones nothing. Vanilla: the loot drops beside the body at the usual moment and the body stays.");
            // With the 0..1 range, 0 makes a Picked carcass give nothing when butchered, and 1
            // makes it give as much as a Fresh one.
            PickedLootFactor = Bind(General, "PickedLootFactor", 0.5f, "Share of each loot stack a Picked carcass still gives when butchered (rounded at random, so 1 item drops half the time).", new AcceptableValueRange<float>(0f, 1f));
            CarcassCreatures = Bind(General, "CarcassCreatures", "*", "Creatures (prefab names or patterns, comma separated) whose death leaves a carcass. * = every creature with a persistent ragdoll. A * inside a name matches any run of characters (Troll*, *_Summoned).");
            NeverCarcass = Bind(General, "NeverCarcass", DefaultNeverCarcass, "Creatures that never leave a carcass. Wins over CarcassCreatures. Players and bosses are always skipped.");
            CarcassesInWards = Bind(General, "CarcassesInWards", false, "Off = a creature that dies inside an active ward leaves a vanilla ragdoll that vanishes as usual, so a base never becomes a charnel house.");

            MaxPerZone = Bind(Caps, "MaxPerZone", 8, "Carcasses in one 64 m zone. A new one past the cap sends the oldest straight to Gone (its loot drops first).", new AcceptableValueRange<int>(1, 64));
            MaxWorld = Bind(Caps, "MaxWorld", 200, "Carcasses in the whole world (enforced by the server every 30 s). The oldest go first.", new AcceptableValueRange<int>(1, 5000));
            LogCarcassCounts = Bind(Caps, "LogCarcassCounts", false, "Log the carcass counts (loaded, server index, total ZDOs, fullest zone) every CountLogMinutes.");
            CountLogMinutes = Bind(Caps, "CountLogMinutes", 5f, "Minutes between two count lines.", new AcceptableValueRange<float>(0.5f, 120f));

            FeedRatePerFeeder = Bind(Decay, "FeedRatePerFeeder", 1.5f, "Stages per in-game day that each feeding scavenger adds on top of the time floor (one stage = one third of the carcass).", new AcceptableValueRange<float>(0f, 20f));
            BirdsAffectDecay = Bind(Decay, "BirdsAffectDecay", true, "Birds feeding on the ground also speed decay (a small weight each).");
            BirdFeedWeight = Bind(Decay, "BirdFeedWeight", 0.15f, "One landed bird counts as this many ground scavengers.", new AcceptableValueRange<float>(0f, 1f));
            BiomeDecayMultipliers = Bind(Decay, "BiomeDecayMultipliers", DefaultBiomeMultipliers, "Time-floor multiplier per biome (Heightmap.Biome names), fixed when the carcass is made. Below 1 = things keep longer. Unlisted biomes use 1.");
            SettleTimeoutSeconds = Bind(Decay, "SettleTimeoutSeconds", 20f, "A ragdoll still moving after this many seconds is frozen where it is.", new AcceptableValueRange<float>(3f, 120f));

            EnableBirds = Bind(Birds, "EnableBirds", true, "A flock circles over every Fresh or Picked carcass by day; birds land to feed and scatter when anything comes near. Visual only.");
            BirdsPerFlock = Bind(Birds, "BirdsPerFlock", 5, "Birds per flock (each flock is this +-1).", new AcceptableValueRange<int>(1, 12));
            CircleHeight = Bind(Birds, "CircleHeight", 22f, "Metres above the carcass the flock circles at.", new AcceptableValueRange<float>(5f, 80f));
            CircleRadius = Bind(Birds, "CircleRadius", 14f, "Radius of the circle in metres.", new AcceptableValueRange<float>(3f, 60f));
            FlushRange = Bind(Birds, "FlushRange", 15f, "Anything alive (player or creature) this close to the carcass scatters the birds on the ground and stops new landings.", new AcceptableValueRange<float>(2f, 60f));
            BirdScale = Bind(Birds, "BirdScale", 1f, "Bird size multiplier.", new AcceptableValueRange<float>(0.25f, 4f));
            BirdsVisibleDistance = Bind(Birds, "BirdsVisibleDistance", 180f, "Flocks farther than this from the camera are hidden and not updated.", new AcceptableValueRange<float>(30f, 1000f));
            BirdsAtNight = Bind(Birds, "BirdsAtNight", false, "Keep flocks over carcasses at night too.");
            BirdsKillable = Bind(Birds, "BirdsKillable", true, "Birds over a carcass can be killed like vanilla birds: one hit (an arrow or spear at a flying one, any weapon at one on the ground) kills it, with vanilla's death puff, and it drops vanilla's loot (Feathers). The rest of the flock scatters, and a bird killed over a carcass never comes back to it.");
            MinFeathersPerBird = Bind(Birds, "MinFeathersPerBird", 1, "At least this many Feathers drop from every bird killed over a carcass (vanilla's own drop already gives 3).", new AcceptableValueRange<int>(1, 20));
            SneakFlushRange = Bind(Birds, "SneakFlushRange", 3f, "A crouching player only scatters the birds this close to the carcass (FlushRange applies to everyone else), so you can sneak up on feeding birds and strike them. Set it as high as FlushRange to turn this off.", new AcceptableValueRange<float>(1f, 60f));

            EnableScavengers = Bind(Scavengers, "EnableScavengers", true, "Wolves, boars, bears and the like walk to a nearby carcass and feed on it when they are not hunting.");
            ScavengerRanks = Bind(Scavengers, "ScavengerRanks", DefaultScavengerRanks, "Creature:rank pairs, comma separated. Only listed creatures scavenge. A higher rank displaces a lower one; equal ranks fight. Names may use * patterns.");
            ScavengeRange = Bind(Scavengers, "ScavengeRange", 40f, "Metres a scavenger looks for a carcass.", new AcceptableValueRange<float>(5f, 150f));
            ScavengerVisitChance = Bind(Scavengers, "ScavengerVisitChance", DefaultVisitChances, "Biome:percent pairs (Heightmap.Biome names, the carcass's biome): the chance that a scavenger in range goes to that carcass at all. Rolled once per scavenger and carcass, so one that passes keeps coming back and one that fails never comes. Unlisted biomes use 100.");
            MaxFeeders = Bind(Scavengers, "MaxFeeders", 4, "Scavengers feeding on one carcass at once; more arrivals contest it.", new AcceptableValueRange<int>(1, 12));
            FeedingAlertMultiplier = Bind(Scavengers, "FeedingAlertMultiplier", 0.35f, "A feeding scavenger sees and hears only this share of its usual range (distracted).", new AcceptableValueRange<float>(0.05f, 1f));
            InterruptRange = Bind(Scavengers, "InterruptRange", 8f, "A player this close to a feeding or approaching scavenger makes it attack at once.", new AcceptableValueRange<float>(1f, 40f));
            ScavengersEatOwnKind = Bind(Scavengers, "ScavengersEatOwnKind", false, "Let a creature feed on a carcass of its own species.");

            EnableContests = Bind(Competition, "EnableContests", true, "Equal-rank scavengers fight over a full carcass.");
            ContestCooldown = Bind(Competition, "ContestCooldown", 20f, "Real seconds between two contests at one carcass.", new AcceptableValueRange<float>(1f, 600f));
            FightSeconds = Bind(Competition, "FightSeconds", 10f, "Real seconds a contest lasts before both sides stand down.", new AcceptableValueRange<float>(2f, 120f));
            WaitRadius = Bind(Competition, "WaitRadius", 10f, "Metres from the carcass where a displaced or lower-rank scavenger waits.", new AcceptableValueRange<float>(3f, 60f));
            WaitTimeoutSeconds = Bind(Competition, "WaitTimeoutSeconds", 90f, "Real seconds a waiting scavenger waits before it gives up.", new AcceptableValueRange<float>(5f, 900f));
            ContestDamageMultiplier = Bind(Competition, "ContestDamageMultiplier", 0.25f, "Damage one contest fighter does to the other. 1 = vanilla (two wolves settle it in one or two bites); lower = a longer fight that usually ends with both alive. Hits on anything else are untouched.", new AcceptableValueRange<float>(0.05f, 1f));

            EnableDragging = Bind(Dragging, "EnableDragging", true, "PickUpKey (8 - Keys) or Shift+E (the alt key + Use, like vanilla's item stands and saddles) on a carcass grabs it by the part you look at and drags it. E alone still butchers.");
            Drag = Bind(Dragging, "DragMode", DragMode.Toggle, "Toggle: press PickUpKey or E again to let go. Hold: drag while you hold the key you grabbed it with (PickUpKey or E), let go when you release it.");
            DragMaxSize = Bind(Dragging, "DragMaxSize", 5f, "Creatures bigger than this (metres, the larger of height and width) are too heavy to drag. Lox and bears are 3.5, trolls 6.6.", new AcceptableValueRange<float>(0.5f, 20f));
            DragSpeedSmall = Bind(Dragging, "DragSpeedSmall", 2.4f, "Top speed in m/s while dragging something small (a boar or a deer). No running or jumping while dragging.", new AcceptableValueRange<float>(0.3f, 7f));
            DragSpeedLarge = Bind(Dragging, "DragSpeedLarge", 0.8f, "Top speed in m/s while dragging something of DragMaxSize. Sizes in between scale between the two.", new AcceptableValueRange<float>(0.3f, 7f));
            DragBreakDistance = Bind(Dragging, "DragBreakDistance", 1.5f, "Metres the body may lag behind your hand (caught on a fence, a rock or a door frame) for half a second before you lose your grip.", new AcceptableValueRange<float>(0.3f, 5f));
            DragSyncHz = Bind(Dragging, "DragSyncHz", 8f, "Times per second the dragger sends the body's pose to other players while it moves (each send is the whole carcass, ~1 KB).", new AcceptableValueRange<float>(2f, 20f));
            DragIntoWards = Bind(Dragging, "DragIntoWards", true, "Off = a carcass let go inside an active ward is removed as soon as it settles (its loot drops), as a kill there would be.");
            DragBloodTrail = Bind(Dragging, "DragBloodTrail", true, "A dragged carcass leaves a trail of blood on the ground behind it, drawn by Crimson Blood (its look, lifetime and limits apply; nothing without it). Fresh bodies bleed most, Picked ones a little, bones not at all.");
            DragBloodMaxDrops = Bind(Dragging, "DragBloodMaxDrops", 40, "Most blood marks one drag of a fresh boar-sized carcass leaves. They thin out along the way, so a long haul does not paint a road; bigger bodies leave more, older ones fewer. 0 = no trail.", new AcceptableValueRange<int>(0, 200));

            // The defaults are single keys. A KeyboardShortcut can also carry modifier keys, which
            // a user may add in the config file.
            ButcherKey = Bind(Keys, "ButcherKey", new BepInEx.Configuration.KeyboardShortcut(UnityEngine.KeyCode.B), "Butchers the carcass you look at, exactly like E. Bind it to a pad combo in Controller Chords as mod:bradatro.valheim.thedeadremain|8 - Keys|ButcherKey. With devcommands and debugmode on, Valheim's own B also toggles no-cost building; J and N are free even then.");
            PickUpKey = Bind(Keys, "PickUpKey", new BepInEx.Configuration.KeyboardShortcut(UnityEngine.KeyCode.P), "Grabs the carcass you look at to drag it; press again to let go (DragMode Hold: drag while held). Bind it in Controller Chords as mod:bradatro.valheim.thedeadremain|8 - Keys|PickUpKey.");

            VerboseLogging = Bind(Debug, "VerboseLogging", false, "Extra log lines while testing.");
            LogEvents = Bind(Debug, "LogEvents", false, "One '[tdr]' info line per carcass create, stage change, gone, cap, butcher, feed, contest, grab, drop and denied drag in LogOutput.log (for scripted tests).");

            // Parsing happens before subscribing, so this first build runs exactly once here and
            // not through a change event.
            Reparse();
            // Only these five string settings feed parsed structures. No other entry gets a change
            // handler here.
            CarcassCreatures.SettingChanged += OnListChanged;
            NeverCarcass.SettingChanged += OnListChanged;
            ScavengerRanks.SettingChanged += OnListChanged;
            BiomeDecayMultipliers.SettingChanged += OnListChanged;
            ScavengerVisitChance.SettingChanged += OnListChanged;
        }

        /// <summary>
        /// One handler serves all five list entries. A change to any of them rebuilds every list
        /// and both dictionaries, not just the one that was edited.
        /// </summary>
        private static void OnListChanged(object sender, EventArgs args)
        {
            Reparse();
        }

        // Rebuilds the species lists and the biome dictionaries.
        internal static void Reparse()
        {
            // The three calls share one try block and run in order. If an earlier call throws, the
            // later ones are skipped, and their targets keep whatever they held before.
            try
            {
                Species.Parse(CarcassCreatures.Value, NeverCarcass.Value, ScavengerRanks.Value);
                // Using float.MaxValue as the cap means multipliers are only floored at 0, with no
                // practical upper limit.
                ParseBiomes(BiomeDecayMultipliers.Value, BiomeMultipliers, "BiomeDecayMultipliers", float.MaxValue);
                // Visit chances are percentages, so any value above 100 is cut to 100.
                ParseBiomes(ScavengerVisitChance.Value, VisitChances, "ScavengerVisitChance", 100f);
            }
            catch (Exception ex)
            {
                // The failure goes to Plugin.LogOnce under the fixed key config-parse, with the
                // exception message attached. Reparse still carries on to bump the version.
                Plugin.LogOnce("config-parse", "The Dead Remain: could not parse a list setting (" + ex.Message + ").");
            }
            // Incremented whether or not parsing succeeded. It starts at 1, the call from
            // Bind(ConfigFile) leaves it at 2, and each later list edit adds one. A reader that
            // stored an older number can therefore tell the lists were rebuilt.
            ListsVersion++;
        }

        /// <summary>
        /// Example with the default list: Swamp gives 1.25, while Plains gives 1 because it is not
        /// listed.
        /// </summary>
        internal static float BiomeMultiplierFor(Heightmap.Biome biome)
        {
            float m;
            return BiomeMultipliers.TryGetValue(biome, out m) ? m : 1f;
        }

        /// <summary>
        /// Example with the default list: Mistlands gives 10, and a biome missing from the list,
        /// such as an unlisted custom one, gives 100.
        /// </summary>
        internal static float VisitChanceFor(Heightmap.Biome biome)
        {
            float p;
            return VisitChances.TryGetValue(biome, out p) ? p : 100f;
        }

        /// <summary>
        /// Replaces target's contents with the Biome:number pairs found in text, which may be
        /// separated by commas or semicolons. Trace: "Mountain:0.5; swamp : 2" yields Mountain 0.5
        /// and Swamp 2. When a biome appears twice, the later value overwrites the earlier one.
        /// </summary>
        private static void ParseBiomes(string text, Dictionary<Heightmap.Biome, float> target, string key, float max)
        {
            // Cleared before the empty check, so a null or empty text leaves no entries, and every
            // biome falls back to the caller's default.
            target.Clear();
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            foreach (string raw in text.Split(',', ';'))
            {
                string pair = raw.Trim();
                // Skips the empty pieces left by doubled or trailing separators, as in
                // "Swamp:2,,".
                if (pair.Length == 0)
                {
                    continue;
                }
                // sep <= 0 rejects a piece with no colon and one that starts with a colon, such as
                // ":5". Only the first colon splits the piece, so "Swamp:1:2" fails the number
                // parse and is dropped.
                int sep = pair.IndexOf(':');
                Heightmap.Biome biome;
                float value;
                if (sep <= 0 || !TryBiome(pair.Substring(0, sep).Trim(), out biome) || !TryFloat(pair.Substring(sep + 1), out value))
                {
                    // If the plugin log is not set yet, the warning is skipped, but the bad entry
                    // is dropped either way.
                    if (Plugin.Log != null)
                    {
                        Plugin.Log.LogWarning("The Dead Remain: " + key + " entry '" + pair + "' is not Biome:number (ignored).");
                    }
                    continue;
                }
                // Clamps the value into 0..max. For example, a visit chance of 150 is stored as
                // 100, and a multiplier of -0.5 is stored as 0.
                target[biome] = Math.Min(Math.Max(0f, value), max);
            }
        }

        /// <summary>
        /// Parses a Heightmap.Biome name without regard to case, so "deepnorth" matches DeepNorth.
        /// Any exception from Enum.Parse is turned into false instead of escaping.
        /// </summary>
        private static bool TryBiome(string name, out Heightmap.Biome biome)
        {
            // The out parameter must be assigned before the try, because Enum.Parse may throw
            // before the cast result is stored.
            biome = 0;
            try
            {
                // Enum.Parse also accepts a numeric string, so a name made only of digits is taken
                // as the biome with that underlying value.
                biome = (Heightmap.Biome)Enum.Parse(typeof(Heightmap.Biome), name, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The invariant culture makes the dot the decimal separator on every system locale, so
        /// "0.35" reads the same everywhere. A comma could never act as a decimal mark here anyway,
        /// since ParseBiomes splits on commas first.
        /// </summary>
        internal static bool TryFloat(string text, out float value)
        {
            return float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Wraps ConfigFile.Bind, attaching the optional range (which the configuration manager
        /// shows as a slider or dropdown) and an Order attribute. The first entry bound gets Order
        /// 1000, the second 999, and so on.
        /// </summary>
        private static ConfigEntry<T> Bind<T>(string section, string key, T value, string description,
            AcceptableValueBase range = null)
        {
            // The configuration manager lists a higher Order first, so entries
            // show in the order they are bound.
            ConfigDescription desc = new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { Order = 1000 - order++ });
            // The returned entry holds the value already saved in the file for this section and
            // key if there is one, and the default otherwise.
            return file.Bind(section, key, value, desc);
        }
    }
}
