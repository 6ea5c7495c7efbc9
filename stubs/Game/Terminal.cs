// Stand-in for the host: the game's console with its commands (the game's own spawn among
// them), the other windows that take the keyboard, the input the host feeds in, and the
// message HUD. Not the game itself; it prints what the game would show.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public delegate List<string> ConsoleOptionsFetcher();

    public class ConsoleCommand
    {
        private readonly ConsoleEvent m_action;

        /// <summary>Registers the command under its name. The stand-in has no help list and no tab completion.</summary>
        public ConsoleCommand(string command, string description, ConsoleEvent action, ConsoleOptionsFetcher optionsFetcher = null)
        {
            m_action = action;
            Commands[command] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;

        public ConsoleEventArgs(string line, Terminal context)
        {
            Args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            Context = context;
        }

        public int Length => Args.Length;

        public string this[int i] => Args[i];
    }

    /// <summary>Prints a line in the console.</summary>
    public void AddString(string text) => System.Console.WriteLine(text);

    /// <summary>Builds the game's own commands when the console starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("spawn", "[item ID] [amount] [level] puts items into your inventory", Spawn);
    }

    /// <summary>Runs a typed line.</summary>
    public void TryRunCommand(string text)
    {
        var args = new ConsoleEventArgs(text.Trim(), this);
        if (args.Length == 0) return;
        if (Commands.TryGetValue(args[0], out ConsoleCommand command)) command.RunAction(args);
        else AddString($"Unknown command: {args[0]}");
    }

    private static void Spawn(ConsoleEventArgs args)
    {
        GameObject prefab = args.Length > 1 ? ObjectDB.instance.GetItemPrefab(args[1]) : null;
        Player player = Player.m_localPlayer;
        if (prefab == null || player == null)
        {
            args.Context.AddString(args.Length > 1 ? $"No item called {args[1]}" : "spawn [item ID] [amount] [level]");
            return;
        }
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = args.Length > 2 && int.TryParse(args[2], out int amount) ? amount : 1;
        item.m_quality = args.Length > 3 && int.TryParse(args[3], out int level) ? level : 1;
        item.m_durability = item.GetMaxDurability();
        int wanted = item.m_stack;
        player.GetInventory().AddItem(item);
        args.Context.AddString($"Spawning object {args[1]}: {wanted - item.m_stack} into your inventory");
    }
}

public class Console : Terminal
{
    public static Console instance;

    /// <summary>Whether the console window is open.</summary>
    public static bool m_open;

    private void Awake() => instance = this;

    public static bool IsVisible() => m_open;
}

public class Chat : Terminal
{
    public static Chat instance;

    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public static class Menu
{
    public static bool m_open;

    public static bool IsVisible() => m_open;
}

public static class TextInput
{
    public static bool m_open;

    /// <summary>Open, or a field has the keys while the game's input is blocked.</summary>
    public static bool IsVisible() => m_open || Jotunn.Managers.GUIManager.InputBlocked;
}

public static class StoreGui
{
    public static bool m_open;

    public static bool IsVisible() => m_open;
}

public static class Minimap
{
    public static bool m_typing;

    public static bool InTextInput() => m_typing;
}

/// <summary>The keyboard and mouse, as the host sets them: what goes down this frame and what is held.</summary>
public static class ZInput
{
    private static readonly Dictionary<KeyCode, int> Down = new Dictionary<KeyCode, int>();
    private static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
    private static readonly Dictionary<int, int> MouseDown = new Dictionary<int, int>();
    private static (float value, int frame) s_wheel;

    public static Vector3 pointerPosition { get; set; }

    /// <summary>The key goes down in this frame.</summary>
    public static void Press(KeyCode key) => Down[key] = Time.frameCount;

    public static void Hold(KeyCode key, bool held)
    {
        if (held) Held.Add(key);
        else Held.Remove(key);
    }

    /// <summary>The mouse button goes down in this frame.</summary>
    public static void PressMouse(int button) => MouseDown[button] = Time.frameCount;

    /// <summary>The wheel turns in this frame.</summary>
    public static void Scroll(float value) => s_wheel = (value, Time.frameCount);

    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Down.TryGetValue(key, out int frame) && frame == Time.frameCount;

    public static bool GetKey(KeyCode key, bool logWarning = true) => Held.Contains(key) || GetKeyDown(key);

    public static bool GetMouseButtonDown(int button) => MouseDown.TryGetValue(button, out int frame) && frame == Time.frameCount;

    public static float GetMouseScrollWheel() => s_wheel.frame == Time.frameCount ? s_wheel.value : 0f;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text) => System.Console.WriteLine($"[{type}] {text}");
}
