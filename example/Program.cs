using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LiveSeedMap.Example;

/// <summary>
/// The hosts' part: loads the plug-in as the loader does, then the example world, and runs the
/// engine's frames, each taking one line of input.
/// </summary>
public sealed class ExampleHost
{
    public const float FrameSeconds = 1f / 30f;

    private GameObject loader;

    public void Start()
    {
        loader = new GameObject("BepInEx_Manager");
        loader.AddComponent<Plugin>();
        // The game starts at its menu; the world loads after.
        EngineLoop.Frame(FrameSeconds);
        ExampleWorld.Load();
    }

    /// <summary>
    /// Key names ("J", "LeftControl J") go down and are held for this frame; "move X Z" puts the
    /// player there; "hover NAME" points the player at a creature or ground item ("hover": at
    /// nothing); "inventory" opens or closes the inventory; "pointer X Y" puts the pointer at
    /// those screen pixels. False for "quit".
    /// </summary>
    public bool Frame(string line)
    {
        var words = (line ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var keys = words.Select(word => Enum.TryParse(word, out KeyCode key) ? key : KeyCode.None).ToArray();
        if (words.Length > 0 && keys.All(key => key != KeyCode.None)) ZInput.Hold(keys);
        else
        {
            ZInput.Hold(new KeyCode[0]);
            if (line == "quit") return false;
            var player = Player.m_localPlayer;
            if (Numbers(words, "move", out var x, out var z) && player)
                player.transform.position = new Vector3(x, player.transform.position.y, z);
            else if (words.Length > 0 && words[0] == "hover" && player) Hover(player, words.Length > 1 ? words[1] : null);
            else if (line == "inventory" && InventoryGui.instance) InventoryGui.instance.m_visible = !InventoryGui.instance.m_visible;
            else if (Numbers(words, "pointer", out var px, out var py)) ZInput.pointerPosition = new Vector3(px, py, 0f);
            else if (words.Length > 0) System.Console.WriteLine("Unknown: " + line);
        }
        EngineLoop.Frame(FrameSeconds);
        return true;
    }

    public void Stop()
    {
        Object.Destroy(loader);
        ExampleWorld.Unload();
    }

    /// <summary>True for the command followed by two numbers.</summary>
    private static bool Numbers(string[] words, string command, out float a, out float b)
    {
        b = 0f;
        return float.TryParse(words.Length == 3 && words[0] == command ? words[1] : null, CultureInfo.InvariantCulture, out a)
            && float.TryParse(words[2], CultureInfo.InvariantCulture, out b);
    }

    private static void Hover(Player player, string name)
    {
        player.m_hoverCreature = Character.GetAllCharacters().FirstOrDefault(character => Utils.GetPrefabName(character.gameObject) == name);
        var item = ExampleWorld.GroundItems.FirstOrDefault(drop => Utils.GetPrefabName(drop.gameObject) == name);
        // The game points at the collider that was hit, a child of the item.
        player.m_hovering = item ? item.gameObject.GetComponentsInChildren<Collider>(true)[0].gameObject : null;
        if (name != null && !player.m_hoverCreature && !player.m_hovering) System.Console.WriteLine("Nothing is named " + name);
    }

    public static void Main()
    {
        var host = new ExampleHost();
        host.Start();
        var lines = new BlockingCollection<string>();
        new Thread(() =>
        {
            string line;
            while ((line = System.Console.ReadLine()) != null) lines.Add(line.Trim());
            lines.CompleteAdding();
        }) { IsBackground = true }.Start();

        var clock = Stopwatch.StartNew();
        for (long frame = 1; ; frame++)
        {
            if (!lines.TryTake(out var line) && lines.IsCompleted) break;
            if (!host.Frame(line)) break;
            var wait = (int)(frame * FrameSeconds * 1000 - clock.ElapsedMilliseconds);
            if (wait > 0) Thread.Sleep(wait);
        }
        host.Stop();
    }
}
