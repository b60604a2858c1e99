/*
 * Turns ragdolls into carcasses, either after a death through OnRagdollSetup or on request through
 * CreateFromPrefab. Both paths meet in TryMake, which checks ownership and Refusal, trims the
 * sector with ApplyZoneCap, writes the carcass keys onto the ZDO, attaches a Carcass and raises
 * Created. ForceGone removes a carcass: when another live session owns the ZDO it sends RpcGone
 * and records a PendingRemoval, and Tick keeps re-sending until it can remove the carcass here.
 * Going stops a second removal of the same ZDO, and Prune expires it along with RecentDeaths.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// Deciding what becomes a carcass, from a death or on request, and removing carcasses on the ZDO's owner.
    /// </summary>
    internal static class CarcassFactory
    {
        /// <summary>
        /// How long Prune keeps a RecentDeaths entry, counted in Time.time seconds from when it was
        /// recorded.
        /// </summary>
        private const float RecentDeathSeconds = 60f;
        /// <summary>
        /// The minimum age of a Going entry before Prune may drop it, and then only once the id is
        /// no longer in PendingGone.
        /// </summary>
        private const float GoingSeconds = 10f;
        /// <summary>
        /// Seconds a pending removal waits before Tick checks the owner again and re-sends RpcGone.
        /// </summary>
        private const float OwnerGraceSeconds = 5f;
        /// <summary>
        /// How long one unchanged owner may hold a pending removal before Tick removes it here
        /// without loot. A change of owner restarts this window.
        /// </summary>
        private const float OwnerGiveUpSeconds = 35f;

        /// <summary>
        /// Removals sent to another owner, keyed by ZDO id. Only ForceGone adds entries here, and
        /// only Tick and Reset take them out.
        /// </summary>
        private static readonly Dictionary<ZDOID, PendingRemoval> PendingGone = new Dictionary<ZDOID, PendingRemoval>();

        // Changes made while PendingGone is enumerated in Tick are collected here and applied afterwards.
        private static readonly List<KeyValuePair<ZDOID, PendingRemoval>> PendingUpdates = new List<KeyValuePair<ZDOID, PendingRemoval>>();

        /// <summary>
        /// Keyed by the Character's Unity instance id. TryGetRecent does not check the age itself,
        /// so an entry answers until Prune drops it.
        /// </summary>
        private static readonly Dictionary<int, RecentDeath> RecentDeaths = new Dictionary<int, RecentDeath>();
        /// <summary>
        /// ZDO ids already handed to removal, each with the Time.time of the hand-off. ForceGone
        /// refuses any id found here.
        /// </summary>
        private static readonly Dictionary<ZDOID, float> Going = new Dictionary<ZDOID, float>();
        /// <summary>
        /// Localised names, cached without regard to case, so species names that differ only in
        /// case share one entry.
        /// </summary>
        private static readonly Dictionary<string, string> DisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reused scratch lists. DeadIds serves both Tick and Prune, and each clears it before and
        /// after use.
        /// </summary>
        private static readonly List<ZDO> SectorBuffer = new List<ZDO>();
        private static readonly List<int> ExpiredDeaths = new List<int>();
        private static readonly List<ZDOID> DeadIds = new List<ZDOID>();

        /// <summary>
        /// Time.time before which Tick skips its work, which limits it to one pass per second.
        /// </summary>
        private static float nextPendingCheck;

        /// <summary>
        /// Set while we set up our own ragdoll, so OnRagdollSetup leaves it to the caller.
        /// </summary>
        internal static bool Suppress;

        /// <summary>
        /// Session counters: carcasses made by TryMake, and carcasses removed by the zone cap.
        /// </summary>
        internal static int CreatedThisSession;
        internal static int CappedThisSession;

        /// <summary>
        /// The carcass a creature instance became, kept for a while after its death.
        /// </summary>
        private struct RecentDeath
        {
            internal ZDOID Id;
            internal float Time;
        }

        /// <summary>
        /// A carcass removal sent to the ZDO's owner and waiting for it to happen. It is re-sent while the
        /// entry waits, and removed here once the owner is us, gone, or has stayed silent too long.
        /// </summary>
        private struct PendingRemoval
        {
            /// <summary>
            /// Time.time after which Tick looks at the owner again and, if it is still waiting,
            /// re-sends the request.
            /// </summary>
            internal float Until;

            /// <summary>
            /// Past this, with the same owner still holding it, it is removed here regardless.
            /// </summary>
            internal float GiveUpAt;

            /// <summary>
            /// The owner that the current GiveUpAt window belongs to.
            /// </summary>
            internal long Owner;
            internal string Reason;
            internal bool DropLoot;
        }

        /// <summary>
        /// Called when a ragdoll has been set up after a death.
        /// </summary>
        internal static void OnRagdollSetup(Ragdoll ragdoll, CharacterDrop characterDrop)
        {
            if (Suppress || ragdoll == null)
            {
                return;
            }

            // The dying Character comes from the CharacterDrop when there is one, otherwise from
            // CarcassHooks.DyingCharacter. Without either, nothing names the species or size, so
            // the ragdoll is left alone.
            Character character = characterDrop != null ? characterDrop.GetComponent<Character>() : null;
            if (character == null)
            {
                character = CarcassHooks.DyingCharacter;
            }

            if (character == null)
            {
                return;
            }

            string species = Utils.GetPrefabName(character.gameObject);
            string reason;
            Carcass carcass = TryMake(ragdoll, character, species, SizeOf(character), "death", out reason);
            if (carcass != null)
            {
                // Lets TryGetRecent hand back this carcass id for the same creature instance until
                // Prune expires the entry.
                RecentDeaths[character.GetInstanceID()] = new RecentDeath { Id = carcass.Id, Time = Time.time };
                return;
            }

            // A refused death is only logged, tagged vanilla with its reason, and only when event
            // logging is on.
            if (reason != null && Plugin.LogEvents)
            {
                Plugin.Event("vanilla " + species + " (" + reason + ")");
            }
        }

        internal static bool TryGetRecent(Character character, out ZDOID id)
        {
            id = ZDOID.None;
            // The cast to object compares the reference only, skipping Unity's null overload, so a
            // Character that Unity reports as destroyed is still looked up.
            if ((object)character == null)
            {
                return false;
            }

            RecentDeath recent;
            if (!RecentDeaths.TryGetValue(character.GetInstanceID(), out recent))
            {
                return false;
            }

            id = recent.Id;
            return true;
        }

        /// <summary>
        /// Why a creature does not become a carcass, or null when it does.
        /// </summary>
        internal static string Refusal(Character character, string species, ZNetView view, Vector3 position)
        {
            // The first failing check names the reason, so with the mod disabled even a player
            // reports "disabled".
            if (!TdrConfig.Enabled.Value)
            {
                return "disabled";
            }

            // A null character, as from an API call without a live creature, skips the player and
            // boss test.
            if (character != null && (character.IsPlayer() || character.IsBoss()))
            {
                return "player or boss";
            }

            if (!Species.IsCarcassSpecies(species))
            {
                return "species list";
            }

            if (!TdrConfig.CarcassesInWards.Value && WardCheck.InsideEnabledWard(position))
            {
                return "ward";
            }

            return null;
        }

        /// <summary>
        /// Turn a ragdoll we own into a carcass. A ragdoll already marked as one is only attached again.
        /// </summary>
        internal static Carcass TryMake(Ragdoll ragdoll, Character character, string species, float size, string source,
            out string reason)
        {
            reason = null;
            ZNetView view = Reflect.NView(ragdoll);
            // Only the owner of the ragdoll's ZDO may write carcass keys, so any other peer gets
            // "not owner" and no carcass.
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                reason = "not owner";
                return null;
            }

            ZDO zdo = view.GetZDO();
            // A Marker above zero means this ZDO is already a carcass. Only the component is
            // attached and initialised, with no refusal check, cap, new keys, counter or Created
            // event.
            if (zdo.GetInt(ZdoKeys.Marker, 0) > 0)
            {
                Carcass existing = ragdoll.GetComponent<Carcass>();
                if (existing == null)
                {
                    existing = ragdoll.gameObject.AddComponent<Carcass>();
                }

                existing.Init(ragdoll);
                return existing;
            }

            Vector3 position = ragdoll.transform.position;
            reason = Refusal(character, species, view, position);
            if (reason != null)
            {
                return null;
            }

            // Room is made in the sector before this ZDO is marked, with the new ZDO handed to
            // CarcassZdosInSector.
            ApplyZoneCap(ZoneSystem.GetSectorIndex(position), zdo);

            double day = GameTime.NowDay;
            Heightmap.Biome biome = BiomeAt(position);

            // Marked persistent so the ZDO is kept with the world rather than being treated as
            // temporary.
            if (!zdo.Persistent)
            {
                zdo.Persistent = true;
            }

            // DeathDay and LastUpdate both start at the current game day as a float, and stage and
            // feed progress start at zero.
            zdo.Set(ZdoKeys.Marker, 1, false);
            zdo.Set(ZdoKeys.Species, species);
            zdo.Set(ZdoKeys.DeathDay, (float)day);
            zdo.Set(ZdoKeys.Stage, 0, false);
            zdo.Set(ZdoKeys.FeedProgress, 0f);
            zdo.Set(ZdoKeys.LastUpdate, (float)day);
            zdo.Set(ZdoKeys.BiomeMultiplier, TdrConfig.BiomeMultiplierFor(biome));
            zdo.Set(ZdoKeys.Size, size);

            Vector3 scale = ragdoll.transform.localScale;
            // Scale is stored only when it differs from one by more than 0.01 in length. For
            // example, a uniform 1.2 scale gives a squared difference of 0.12 and is stored, while
            // 1.00001 is not.
            if ((scale - Vector3.one).sqrMagnitude > 0.0001f)
            {
                zdo.Set(ZdoKeys.Scale, scale);
            }

            // The server index is told of the ZDO only after all its keys are written.
            ServerCarcassIndex.Announce(zdo.m_uid);

            Carcass carcass = ragdoll.GetComponent<Carcass>();
            if (carcass == null)
            {
                carcass = ragdoll.gameObject.AddComponent<Carcass>();
            }

            carcass.Init(ragdoll);
            CreatedThisSession++;
            // Reached only for a newly marked carcass, because the Marker branch above returns
            // before this.
            CarcassEvents.RaiseCreated(carcass);

            if (Plugin.LogEvents)
            {
                Plugin.Event("create " + species + " " + zdo.m_uid + " (" + source + ") biome=" + biome + " size=" +
                    size.ToString("0.00", CultureInfo.InvariantCulture) + " zone=" + ZoneSystem.GetZone(position));
            }

            return carcass;
        }

        /// <summary>
        /// Make room in the sector for a new carcass by removing the oldest ones.
        /// </summary>
        private static void ApplyZoneCap(ZoneSystem.SectorIndex sector, ZDO newZdo)
        {
            SectorBuffer.Clear();
            CarcassRegistry.CarcassZdosInSector(sector, SectorBuffer, newZdo);
            int max = TdrConfig.MaxPerZone.Value;
            // Removes the oldest by DeathDay until fewer than MaxPerZone remain, which leaves room
            // for the new one. With a max of 5 and 5 listed, one is removed. Every candidate
            // leaves the buffer whether it is removed or not, so the loop ends. A max of zero or
            // less makes every listed carcass a candidate.
            while (SectorBuffer.Count >= max && SectorBuffer.Count > 0)
            {
                int oldest = 0;
                float oldestDay = float.MaxValue;
                for (int i = 0; i < SectorBuffer.Count; i++)
                {
                    // A missing DeathDay reads as 0, so such a ZDO counts as the oldest.
                    float day = SectorBuffer[i].GetFloat(ZdoKeys.DeathDay, 0f);
                    if (day < oldestDay)
                    {
                        oldestDay = day;
                        oldest = i;
                    }
                }

                ZDO victim = SectorBuffer[oldest];
                SectorBuffer.RemoveAt(oldest);
                // A carcass being dragged is passed over but still leaves the buffer, so the
                // next-oldest becomes the candidate.
                if (Carcass.DragActive(victim)) continue; // never remove a carcass mid-drag
                // ForceGone returns false for a ZDO already going, so that ZDO does not add to
                // CappedThisSession.
                if (ForceGone(victim, "cap-zone", true))
                {
                    CappedThisSession++;
                }
            }

            SectorBuffer.Clear();
        }

        /// <summary>
        /// Remove a carcass, on the ZDO's owner. Returns false when it is already on its way out.
        /// </summary>
        internal static bool ForceGone(ZDO zdo, string reason, bool dropLoot)
        {
            if (zdo == null || !zdo.IsValid() || IsGoing(zdo.m_uid))
            {
                return false;
            }

            // Marked before anything else, so a second call for the same id returns false while
            // this removal is under way.
            Going[zdo.m_uid] = Time.time;

            if (Plugin.LogEvents && reason.StartsWith("cap", StringComparison.Ordinal))
            {
                Plugin.Event("cap " + zdo.GetString(ZdoKeys.Species, "?") + " " + zdo.m_uid + " (" + reason + ")");
            }

            long owner = zdo.GetOwner();
            // When another session owns the ZDO, that owner is asked to remove it and the request
            // is tracked. With owner 0, our own session or no routed RPC, the carcass is removed
            // here at once.
            if (owner != 0 && owner != ZDOMan.GetSessionID() && ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, Carcass.RpcGone, reason, dropLoot);
                float now = Time.time;
                // Until gives the owner 5 s before Tick looks again, and GiveUpAt allows 35 s
                // before Tick stops waiting on that same owner.
                PendingGone[zdo.m_uid] = new PendingRemoval
                {
                    Until = now + OwnerGraceSeconds,
                    GiveUpAt = now + OwnerGiveUpSeconds,
                    Owner = owner,
                    Reason = reason,
                    DropLoot = dropLoot
                };
                return true;
            }

            RemoveHere(zdo, reason, dropLoot);
            return true;
        }

        /// <summary>
        /// Work the removals waiting on an owner.
        /// </summary>
        internal static void Tick()
        {
            if (PendingGone.Count == 0)
            {
                return;
            }

            float now = Time.time;
            if (now < nextPendingCheck)
            {
                return;
            }

            nextPendingCheck = now + 1f;
            DeadIds.Clear();
            PendingUpdates.Clear();
            long self = ZDOMan.GetSessionID();
            // Nothing in PendingGone is changed inside this loop, because a Dictionary can't be
            // modified while it is enumerated. Finished ids go to DeadIds and changed entries go
            // to PendingUpdates, and both are applied after the loop.
            foreach (KeyValuePair<ZDOID, PendingRemoval> pending in PendingGone)
            {
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(pending.Key) : null;
                // When the ZDO has vanished, only the entry is dropped and nothing is removed.
                if (zdo == null || !zdo.IsValid())
                {
                    DeadIds.Add(pending.Key);
                    continue;
                }

                PendingRemoval entry = pending.Value;
                // Entries still inside their grace period are skipped on this pass.
                if (now < entry.Until)
                {
                    continue;
                }

                long owner = zdo.GetOwner();
                // Each removal branch here re-stamps Going, so Prune's 10 s window counts from
                // now.
                if (owner == self)
                {
                    DeadIds.Add(pending.Key);
                    Going[pending.Key] = now;
                    RemoveHere(zdo, entry.Reason + ", handed here", entry.DropLoot);
                }
                else if (owner == 0)
                {
                    DeadIds.Add(pending.Key);
                    Going[pending.Key] = now;
                    RemoveHere(zdo, entry.Reason + ", no owner", entry.DropLoot);
                }
                else if (!PeerConnected(owner))
                {
                    DeadIds.Add(pending.Key);
                    Going[pending.Key] = now;
                    RemoveHere(zdo, entry.Reason + ", owner left", entry.DropLoot);
                }
                else if (owner == entry.Owner && now >= entry.GiveUpAt)
                {
                    // The same owner has ignored the removal for too long; remove it here without loot.
                    DeadIds.Add(pending.Key);
                    Going[pending.Key] = now;
                    RemoveHere(zdo, entry.Reason + ", owner silent", false);
                }
                else
                {
                    // A new owner gets a fresh 35 s window, while the same owner keeps its
                    // deadline. For example, with A asked at t=0, Tick re-sends at about 5, 10 and
                    // so on, and from t=35 it removes the carcass here without loot.
                    if (owner != entry.Owner)
                    {
                        entry.Owner = owner;
                        entry.GiveUpAt = now + OwnerGiveUpSeconds;
                    }

                    entry.Until = now + OwnerGraceSeconds;
                    if (ZRoutedRpc.instance != null)
                    {
                        ZRoutedRpc.instance.InvokeRoutedRPC(owner, zdo.m_uid, Carcass.RpcGone, entry.Reason,
                            entry.DropLoot);
                    }

                    PendingUpdates.Add(new KeyValuePair<ZDOID, PendingRemoval>(pending.Key, entry));
                }
            }

            // No key lands in both lists, since each entry takes exactly one branch, so applying
            // removals before updates loses nothing.
            for (int i = 0; i < DeadIds.Count; i++)
            {
                PendingGone.Remove(DeadIds[i]);
            }

            for (int i = 0; i < PendingUpdates.Count; i++)
            {
                PendingGone[PendingUpdates[i].Key] = PendingUpdates[i].Value;
            }

            DeadIds.Clear();
            PendingUpdates.Clear();
        }

        /// <summary>
        /// Whether a peer is connected. The server's list is the connections themselves; on a client the host
        /// is that peer and everyone else comes out of the player list.
        /// </summary>
        private static bool PeerConnected(long uid)
        {
            ZNet net = ZNet.instance;
            if (net == null)
            {
                return false;
            }

            if (net.IsServer())
            {
                return net.GetPeer(uid) != null;
            }

            ZNetPeer server = net.GetServerPeer();
            if (server != null && server.m_uid == uid)
            {
                return true;
            }

            List<ZNet.PlayerInfo> players = net.GetPlayerList();
            if (players == null)
            {
                return false;
            }

            for (int i = 0; i < players.Count; i++)
            {
                if (players[i].m_characterID.UserID == uid)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The instance if there is one, otherwise a destroy of the ZDO on the spot, which claims ownership
        /// first.
        /// </summary>
        private static void RemoveHere(ZDO zdo, string reason, bool dropLoot)
        {
            ZNetView view = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(zdo) : null;
            if (view != null)
            {
                // Ownership is taken first, so the removal below is done as the owner.
                if (!view.IsOwner())
                {
                    view.ClaimOwnership();
                }

                Carcass carcass = view.GetComponent<Carcass>();
                // With no Carcass, or one already removing, the object is destroyed directly
                // instead.
                if (carcass != null && !carcass.Removing)
                {
                    carcass.Gone(reason, dropLoot);
                }
                else
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                }
            }
            else
            {
                // With nothing loaded here, no loot is dropped whatever dropLoot says. The ZDO is
                // destroyed after taking ownership.
                zdo.SetOwner(ZDOMan.GetSessionID());
                ZDOMan.instance.DestroyZDO(zdo);
                if (Plugin.LogEvents && !reason.StartsWith("cap", StringComparison.Ordinal))
                {
                    // Only reached when nothing was loaded here.
                    Plugin.Event("gone " + zdo.GetString(ZdoKeys.Species, "?") + " " + zdo.m_uid + " (" + reason + ", not loaded)");
                }
            }
        }

        internal static bool IsGoing(ZDOID id) => Going.ContainsKey(id);

        /// <summary>
        /// Make a carcass from any creature prefab. This is the entry point the API uses.
        /// </summary>
        internal static Carcass CreateFromPrefab(string creaturePrefab, UnityEngine.Vector3 position,
            UnityEngine.Quaternion rotation, Character live, out string reason)
        {
            reason = null;
            if (ZNetScene.instance == null || string.IsNullOrEmpty(creaturePrefab))
            {
                reason = "no world";
                return null;
            }

            var prefab = ZNetScene.instance.GetPrefab(creaturePrefab);
            if (prefab == null)
            {
                reason = "unknown prefab " + creaturePrefab;
                return null;
            }

            // The ragdoll is the first enabled death-effect prefab that carries a Ragdoll. A
            // creature without one can't become a carcass this way.
            var ragdollPrefab = RagdollPrefabFor(prefab);
            if (ragdollPrefab == null)
            {
                reason = creaturePrefab + " has no ragdoll";
                return null;
            }

            // Refusal runs before anything is spawned, with the ragdoll prefab's view. TryMake
            // runs it again at the spawned ragdoll's position.
            reason = Refusal(live, creaturePrefab, ragdollPrefab.GetComponent<ZNetView>(), position);
            if (reason != null)
            {
                return null;
            }

            // The live creature's measured size is preferred, and the prefab's capsule is used
            // when there is no live creature.
            float size = live != null ? SizeOf(live) : SizeOfPrefab(prefab);

            // Our own setup must not be picked up by OnRagdollSetup; TryMake below does that part.
            Suppress = true;
            Ragdoll ragdoll;
            try
            {
                ragdoll = UnityEngine.Object.Instantiate(ragdollPrefab, position, rotation).GetComponent<Ragdoll>();
                // Without a live creature, the ragdoll is set up with no colour shift and at level
                // 1.
                float hue = 0f, saturation = 0f, value = 0f;
                int level = 1;
                if (live != null)
                {
                    var effects = live.GetComponentInChildren<LevelEffects>();
                    if (effects != null)
                    {
                        effects.GetColorChanges(out hue, out saturation, out value);
                    }

                    level = live.GetLevel();
                }

                if (ragdoll != null)
                {
                    ragdoll.Setup(Vector3.zero, hue, saturation, value, null, level, false);
                }
            }
            finally
            {
                // The finally block clears Suppress even when Instantiate or Setup throws, so
                // later real deaths still reach OnRagdollSetup.
                Suppress = false;
            }

            if (ragdoll == null)
            {
                reason = "ragdoll prefab without Ragdoll";
                return null;
            }

            Carcass made = TryMake(ragdoll, live, creaturePrefab, size, "api", out reason);
            // Remembered like a death, so registering the same creature again hands this carcass back.
            if (made != null && live != null) RecentDeaths[live.GetInstanceID()] = new RecentDeath { Id = made.Id, Time = Time.time };
            return made;
        }

        internal static GameObject RagdollPrefabFor(GameObject creaturePrefab)
        {
            var character = creaturePrefab != null ? creaturePrefab.GetComponent<Character>() : null;
            if (character == null || character.m_deathEffects == null || character.m_deathEffects.m_effectPrefabs == null)
            {
                return null;
            }

            // The order of m_effectPrefabs decides which prefab is chosen: the first match wins.
            foreach (var effect in character.m_deathEffects.m_effectPrefabs)
            {
                if (effect != null && effect.m_enabled && effect.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
                {
                    return effect.m_prefab;
                }
            }

            return null;
        }

        internal static float SizeOf(Character character)
        {
            try
            {
                // Takes the larger of diameter and height, clamped to 0.2–20. For example, radius
                // 0.4 and height 1.2 give max(0.8, 1.2) = 1.2. Any exception yields 1.
                return Mathf.Clamp(Mathf.Max(character.GetRadius() * 2f, character.GetHeight()), 0.2f, 20f);
            }
            catch
            {
                return 1f;
            }
        }

        internal static float SizeOfPrefab(GameObject prefab)
        {
            var capsule = prefab != null ? prefab.GetComponent<CapsuleCollider>() : null;
            if (capsule == null)
            {
                return 1f;
            }

            float scale = prefab.transform.localScale.x;
            // Only localScale.x is used. A prefab at scale 2 with height 1.5 and radius 0.5 gives
            // max(1.5, 1.0) × 2 = 3.
            return Mathf.Clamp(Mathf.Max(capsule.height, capsule.radius * 2f) * scale, 0.2f, 20f);
        }

        /// <summary>
        /// Falls back to the world generator when FindBiome answers Biome.None.
        /// </summary>
        internal static Heightmap.Biome BiomeAt(Vector3 position)
        {
            Heightmap.Biome biome = Heightmap.FindBiome(position);
            if (biome == Heightmap.Biome.None && WorldGenerator.instance != null)
            {
                biome = WorldGenerator.instance.GetBiome(position);
            }

            return biome;
        }

        /// <summary>
        /// The species' display name, localised once.
        /// </summary>
        internal static string DisplayName(string species)
        {
            if (string.IsNullOrEmpty(species))
            {
                // A null or empty species falls back to a generic name and is not cached.
                return "Creature";
            }

            string cached;
            if (DisplayNames.TryGetValue(species, out cached))
            {
                return cached;
            }

            string name = species;

            // GetPrefab on a prefab name does not instantiate anything.
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(species) : null;
            var character = prefab != null ? prefab.GetComponent<Character>() : null;
            if (character != null && !string.IsNullOrEmpty(character.m_name))
            {
                // The name is localised when Localization exists, otherwise the raw m_name is
                // used.
                name = Localization.instance != null ? Localization.instance.Localize(character.m_name) : character.m_name;
            }

            // Only cache what came from a prefab.
            if (prefab != null)
            {
                // A species with no prefab yet is looked up again on the next call, instead of
                // keeping its raw name.
                DisplayNames[species] = name;
            }

            return name;
        }

        /// <summary>
        /// Forget old recent deaths and going entries on a schedule rather than per ZDO.
        /// </summary>
        internal static void Prune()
        {
            float now = Time.time;

            ExpiredDeaths.Clear();
            foreach (var pair in RecentDeaths)
            {
                // An entry recorded at t=100 is kept through t=160 and removed by the first Prune
                // after that.
                if (now - pair.Value.Time > RecentDeathSeconds)
                {
                    ExpiredDeaths.Add(pair.Key);
                }
            }

            for (int i = 0; i < ExpiredDeaths.Count; i++)
            {
                RecentDeaths.Remove(ExpiredDeaths[i]);
            }

            ExpiredDeaths.Clear();

            DeadIds.Clear();
            foreach (var pair in Going)
            {
                // An entry still waiting in PendingGone keeps its barrier.
                if (now - pair.Value > GoingSeconds && !PendingGone.ContainsKey(pair.Key))
                {
                    DeadIds.Add(pair.Key);
                }
            }

            for (int i = 0; i < DeadIds.Count; i++)
            {
                Going.Remove(DeadIds[i]);
            }

            DeadIds.Clear();
        }

        internal static void Reset()
        {
            // Empties the tracking maps, the name cache and the sector buffer, and clears
            // Suppress.
            Suppress = false;
            RecentDeaths.Clear();
            Going.Clear();
            PendingGone.Clear();
            PendingUpdates.Clear();
            DisplayNames.Clear();
            SectorBuffer.Clear();
        }
    }
}
