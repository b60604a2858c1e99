/*
 * Reads the configured butcher and pick-up shortcuts plus the game's Use buttons into static
 * flags, then turns a fresh butcher or pick-up press on a hovered carcass into an interaction.
 * Read must run before Dispatch in the same frame, because Dispatch acts only on the flags Read
 * stored. The input gate and the interaction call Player methods bound once by reflection into
 * delegates; when a binding is missing or throws, hand-written checks and a direct
 * Carcass.Interact call stand in. Key reads use legacy Unity Input until it throws once, then
 * ZInput for the rest of the session.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    /// <summary>
    /// Polls the two carcass keys for the local player and starts the matching action.
    /// </summary>
    internal static class CarcassKeys
    {
        /// <summary>
        /// Key looked up in Chainloader.PluginInfos to find the configuration manager plugin
        /// instance, whose open window blocks the keys.
        /// </summary>
        private const string ConfigManagerGuid = "com.bepis.bepinex.configurationmanager";

        /// <summary>
        /// The Down flags are true only on the frame a key goes down; the Held flags stay true for
        /// every frame it stays down.
        /// </summary>
        internal static bool ButcherDown;
        internal static bool PickUpDown;
        internal static bool PickUpHeld;
        internal static bool UseDown;
        internal static bool UseHeld;

        /// <summary>
        /// Once set, every key read goes straight to ZInput; legacy Input is never tried again.
        /// </summary>
        private static bool legacyFailed;
        /// <summary>
        /// Set on the first Bind call even when reflection fails, so the lookups run once and a
        /// missing method stays null.
        /// </summary>
        private static bool bound;

        /// <summary>
        /// Null means the fallback path is taken instead of the game's own method.
        /// </summary>
        private static Func<Player, bool> takeInput;
        private static Action<Player, GameObject, bool, bool> interact;

        /// <summary>
        /// Set before the lookup, so a failed or empty lookup is not retried and the window then
        /// always counts as closed.
        /// </summary>
        private static bool configManagerBound;
        private static object configManager;
        private static System.Reflection.PropertyInfo displayingWindow;

        internal static void Read()
        {
            ButcherDown = Down(TdrConfig.ButcherKey.Value);
            // One shortcut value feeds both the edge and the held flag, so they always describe
            // the same key combination.
            KeyboardShortcut pickUp = TdrConfig.PickUpKey.Value;
            PickUpDown = Down(pickUp);
            PickUpHeld = Held(pickUp);
            UseDown = ZInput.GetButtonDown("Use") || ZInput.GetButtonDown("JoyUse");
            UseHeld = ZInput.GetButton("Use") || ZInput.GetButton("JoyUse");
        }

        internal static void Dispatch(Player player)
        {
            // Cheapest test first: without a new press, no gate checks or hover lookup run.
            if (!ButcherDown && !PickUpDown)
            {
                return;
            }
            if (!CanAct(player))
            {
                return;
            }
            GameObject hover = player.GetHoverObject();
            // Counts a Carcass on the hovered object or any of its parents.
            if (hover == null || hover.GetComponentInParent<Carcass>() == null)
            {
                return;
            }

            // Butcher wins when both keys go down on the same frame; that frame's pick-up press is
            // dropped.
            if (ButcherDown)
            {
                Interact(player, hover, false);
                return;
            }

            if (!TdrConfig.EnableDragging.Value)
            {
                return;
            }
            // Raised only around the pick-up interact so code reached inside it can tell the key
            // started it; the finally clears it even if the call throws.
            DragSession.KeyRequest = true;
            try
            {
                Interact(player, hover, true);
            }
            finally
            {
                DragSession.KeyRequest = false;
            }
        }

        private static void Interact(Player player, GameObject hover, bool alt)
        {
            // With the bound delegate the game's own interact runs with hold false; otherwise the
            // attack and dodge gate is checked here before calling the carcass directly.
            Bind();
            if (interact != null)
            {
                interact(player, hover, false, alt);
                return;
            }

            if (player.InAttack() || player.InDodge())
            {
                return;
            }
            Carcass carcass = hover.GetComponentInParent<Carcass>();
            if (carcass != null)
            {
                carcass.Interact(player, false, alt);
            }
        }

        internal static bool CanAct(Player player)
        {
            // Only the local player may act; a remote or null player returns false before any UI
            // is checked.
            if (player == null || player != Player.m_localPlayer)
            {
                return false;
            }
            if (!TakeInput(player))
            {
                return false;
            }
            if (player.IsDead() || player.InCutscene() || player.IsTeleporting() || player.InPlaceMode()
                || player.IsSleeping() || player.IsAttached() || player.IsAttachedToShip()
                || player.GetDoodadController() != null)
            {
                return false;
            }
            if (Hud.InRadial())
            {
                return false;
            }
            // Checked last, since it may resolve the plugin by reflection on its first call.
            return !ConfigManagerOpen();
        }

        private static bool TakeInput(Player player)
        {
            Bind();
            if (takeInput != null)
            {
                try
                {
                    return takeInput(player);
                }
                catch (Exception exception)
                {
                    // A throw clears the delegate, so after one logged message the rest of the
                    // session uses the checks below.
                    Plugin.LogOnce("keys-takeinput", "The Dead Remain: Player.TakeInput threw (" + exception.Message
                        + "); using its checks instead.");
                    takeInput = null;
                }
            }

            // Fallback gate: any focused chat, open console, text input, store, inventory, menu,
            // text viewer, map, free-fly camera or barber screen blocks the keys.
            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return false;
            }
            if (Console.IsVisible() || TextInput.IsVisible() || StoreGui.IsVisible()
                || InventoryGui.IsVisible() || Menu.IsVisible())
            {
                return false;
            }
            if (TextViewer.instance != null && TextViewer.instance.IsVisible())
            {
                return false;
            }
            return !Minimap.IsOpen() && !GameCamera.InFreeFly() && !PlayerCustomizaton.IsBarberGuiVisible();
        }

        private static void Bind()
        {
            if (bound)
            {
                return;
            }
            bound = true;

            // Each lookup has its own try so one failure does not stop the other from binding.
            try
            {
                System.Reflection.MethodInfo method = AccessTools.Method(typeof(Player), "TakeInput", Type.EmptyTypes);
                if (method != null)
                {
                    takeInput = AccessTools.MethodDelegate<Func<Player, bool>>(method);
                }
            }
            catch (Exception exception)
            {
                Plugin.LogOnce("bind-takeinput", "The Dead Remain: Player.TakeInput not bound (" + exception.Message
                    + "); using its checks instead.");
            }

            try
            {
                System.Reflection.MethodInfo method = AccessTools.Method(typeof(Player), "Interact",
                    new[] { typeof(GameObject), typeof(bool), typeof(bool) });
                if (method != null)
                {
                    interact = AccessTools.MethodDelegate<Action<Player, GameObject, bool, bool>>(method);
                }
            }
            catch (Exception exception)
            {
                Plugin.LogOnce("bind-interact", "The Dead Remain: Player.Interact not bound (" + exception.Message
                    + "); the keys skip the interact gesture.");
            }

            // Also reports a lookup that returned null without throwing; LogOnce keys keep each
            // message to a single log.
            if (takeInput == null)
            {
                Plugin.LogOnce("bind-takeinput-missing",
                    "The Dead Remain: Player.TakeInput not found; using its checks instead.");
            }
            if (interact == null)
            {
                Plugin.LogOnce("bind-interact-missing",
                    "The Dead Remain: Player.Interact not found; the keys skip the interact gesture.");
            }
        }

        private static bool ConfigManagerOpen()
        {
            if (!configManagerBound)
            {
                configManagerBound = true;
                try
                {
                    PluginInfo info;
                    if (Chainloader.PluginInfos.TryGetValue(ConfigManagerGuid, out info) && info != null
                        && info.Instance != null)
                    {
                        configManager = info.Instance;
                        displayingWindow = info.Instance.GetType().GetProperty("DisplayingWindow",
                            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
                    }
                }
                catch (Exception exception)
                {
                    Plugin.LogOnce("bind-configmanager", "The Dead Remain: Configuration Manager not bound ("
                        + exception.Message + ").");
                }
            }
            if (displayingWindow == null || configManager == null)
            {
                return false;
            }

            try
            {
                // A non-bool value or a throwing getter counts as closed, so a changed property
                // never blocks the keys.
                object value = displayingWindow.GetValue(configManager, null);
                return value is bool && (bool)value;
            }
            catch
            {
                return false;
            }
        }

        private static bool Down(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            // A MainKey of None means an unbound shortcut that never fires. With Ctrl+E, this is
            // true only on the frame E goes down while Ctrl is held.
            return main != KeyCode.None && KeyDown(main) && ModifiersHeld(shortcut);
        }

        private static bool Held(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            return main != KeyCode.None && KeyHeld(main) && ModifiersHeld(shortcut);
        }

        private static bool ModifiersHeld(KeyboardShortcut shortcut)
        {
            // Null or empty modifiers always pass; None entries are skipped.
            IEnumerable<KeyCode> modifiers = shortcut.Modifiers;
            if (modifiers == null)
            {
                return true;
            }
            foreach (KeyCode modifier in modifiers)
            {
                if (modifier != KeyCode.None && !KeyHeld(modifier))
                {
                    return false;
                }
            }
            return true;
        }

        private static bool KeyDown(KeyCode key)
        {
            if (!legacyFailed)
            {
                try
                {
                    return Input.GetKeyDown(key);
                }
                catch (Exception exception)
                {
                    LegacyFailed(exception);
                }
            }
            // Reached after the first legacy failure, including on the very call that failed.
            return ZInput.GetKeyDown(key, false);
        }

        private static bool KeyHeld(KeyCode key)
        {
            if (!legacyFailed)
            {
                try
                {
                    return Input.GetKey(key);
                }
                catch (Exception exception)
                {
                    LegacyFailed(exception);
                }
            }
            return ZInput.GetKey(key, false);
        }

        private static void LegacyFailed(Exception exception)
        {
            // Set before logging, so every later key read skips legacy Input.
            legacyFailed = true;
            Plugin.LogOnce("keys-legacy", "The Dead Remain: legacy Input is off (" + exception.GetType().Name
                + "); reading the keys through ZInput.");
        }
    }
}
