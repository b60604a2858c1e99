// Stand-in for the game's UI side (console, chat, menus, HUD messages, input buttons, localization). Not the real game.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

public partial class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public delegate List<string> ConsoleOptionsFetcher();

    /// <summary>Every registered command by lower-case name.</summary>
    public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);
    /// <summary>Stand-in: cheat commands run only when this is set (or the allowed check is skipped).</summary>
    public static bool s_cheatsEnabled;

    public List<string> m_chatBuffer = new List<string>();

    public void AddString(string text) => m_chatBuffer.Add(text);

    /// <summary>Splits the line on spaces and runs the named command (case ignored) with this terminal as Context.</summary>
    public bool TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
    {
        var args = new ConsoleEventArgs(text, this);
        if (args.Length == 0) return false;
        if (!commands.TryGetValue(args[0], out var command))
        {
            if (!silentFail) AddString("Unknown command");
            return false;
        }
        if (command.IsCheat && !skipAllowedCheck && !s_cheatsEnabled)
        {
            if (!silentFail) AddString("Cheats are not enabled");
            return false;
        }
        try { command.action?.Invoke(args); }
        catch (Exception e) { AddString(e.Message); }
        return true;
    }

    public partial class ConsoleCommand
    {
        public string Command;
        public string Description;
        public ConsoleEvent action;
        public ConsoleOptionsFetcher m_tabOptionsFetcher;
        public bool IsCheat, IsNetwork, OnlyServer, IsSecret, AllowInDevBuild, AlwaysRefreshTabOptions, RemoteCommand, OnlyAdmin;

        public ConsoleCommand(string command, string description, Terminal.ConsoleEvent action, bool isCheat = false, bool isNetwork = false,
            bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false, Terminal.ConsoleOptionsFetcher optionsFetcher = null,
            bool alwaysRefreshTabOptions = false, bool remoteCommand = false, bool onlyAdmin = false)
        {
            Command = command;
            Description = description;
            this.action = action;
            IsCheat = isCheat; IsNetwork = isNetwork; OnlyServer = onlyServer; IsSecret = isSecret; AllowInDevBuild = allowInDevBuild;
            m_tabOptionsFetcher = optionsFetcher; AlwaysRefreshTabOptions = alwaysRefreshTabOptions; RemoteCommand = remoteCommand; OnlyAdmin = onlyAdmin;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public partial class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
        public int Length => Args.Length;
        public string this[int i] => Args[i];

        public ConsoleEventArgs(string line, Terminal context)
        {
            FullLine = line ?? "";
            Args = FullLine.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }
    }
}

public partial class Console : Terminal
{
    public static Console instance;
    /// <summary>Stand-in: whether the console window is open.</summary>
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

public partial class Chat : Terminal
{
    public static Chat instance;
    /// <summary>Stand-in: whether the chat input has focus.</summary>
    public bool m_hasFocus;
    public bool HasFocus() => m_hasFocus;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

// Each flag below is a stand-in field a test sets.
public partial class Menu : MonoBehaviour { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class InventoryGui : MonoBehaviour { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class Minimap : MonoBehaviour { public static bool s_visible; public static bool IsOpen() => s_visible; }
public partial class TextInput : MonoBehaviour { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class StoreGui : MonoBehaviour { public static bool s_visible; public static bool IsVisible() => s_visible; }
public partial class Hud : MonoBehaviour { public static bool s_inRadial; public static bool InRadial() => s_inRadial; }
public partial class PlayerCustomizaton : MonoBehaviour { public static bool s_visible; public static bool IsBarberGuiVisible() => s_visible; }

public partial class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public bool IsVisible() => m_visible;
}

public partial class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public static bool s_freeFly;
    public static bool InFreeFly() => s_freeFly;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Named buttons read from UnityEngine.Input.</summary>
public partial class ZInput
{
    /// <summary>Stand-in: button name -> key. Unlisted buttons (such as "JoyUse") are never pressed.</summary>
    public static readonly Dictionary<string, KeyCode> s_buttons = new Dictionary<string, KeyCode>
    {
        { "Use", KeyCode.E }, { "AltPlace", KeyCode.LeftShift },
    };

    public static bool GetButton(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKey(key);
    public static bool GetButtonDown(string name) => s_buttons.TryGetValue(name, out var key) && Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
}

public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    /// <summary>Stand-in: the last message shown, and every message text in order.</summary>
    public MessageType m_lastType;
    public string m_lastText;
    public readonly List<string> m_shown = new List<string>();

    /// <summary>
    /// The amount and icon are ignored, and nothing is drawn: the call only records the type and
    /// text, unlike the game, which shows the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        m_lastType = type;
        m_lastText = text;
        m_shown.Add(text);
    }

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
}

/// <summary>Replaces each "$token": "$KEY_Use" gives the button's key ("E"); otherwise a leading "enemy_"/"item_" is dropped
/// and "_" becomes a space ("$enemy_boar" gives "boar").</summary>
public partial class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;
        return Regex.Replace(text, @"\$(\w+)", m =>
        {
            string token = m.Groups[1].Value;
            if (token.StartsWith("KEY_", StringComparison.Ordinal))
                return ZInput.s_buttons.TryGetValue(token.Substring(4), out var key) ? key.ToString() : token.Substring(4);
            if (token.StartsWith("enemy_", StringComparison.Ordinal)) token = token.Substring(6);
            else if (token.StartsWith("item_", StringComparison.Ordinal)) token = token.Substring(5);
            return token.Replace('_', ' ');
        });
    }
}

public partial class PlayerProfile
{
    public static bool s_bypassCheatChecks;
}
