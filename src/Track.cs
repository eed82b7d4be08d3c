using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LiveSeedMap;

/// <summary>
/// What is being tracked: where it is and what to call it, with the range it is cleared at.
/// </summary>
public sealed class TrackInfo
{
    public float X;
    public float Z;
    public string Label = null!;
    public float ClearWithin;
}

/// <summary>
/// A target the seed map named, shown to this player alone as the game's own in-world ping
/// text (<c>Chat.AddInworldText</c>) above the ground, with the player's distance to it. It is
/// kept while the seed map asks for it, and removed when the player comes within its range or
/// the world changes.
/// </summary>
public static class Track
{
    /// <summary>The sender id the ping text is added under, and found again by.</summary>
    public const long SenderId = 0x4C53_4D54; // LSMT

    /// <summary>The height of the text above the ground.</summary>
    private const float Lift = 1.5f;

    /// <summary>Seconds between updates of the distance text.</summary>
    private const float TextInterval = 0.25f;

    private static TrackArgs? target;
    private static long worldUid;
    /// <summary>
    /// NaN means no height yet, which makes the next Tick read the ground.
    /// </summary>
    private static float groundY = float.NaN;
    private static float textWait;
    private static string? shown;

    private static readonly MethodInfo AddText =
        AccessTools.Method(typeof(Chat), "AddInworldText");
    private static readonly MethodInfo UpdateField =
        AccessTools.Method(typeof(Chat), "UpdateWorldTextField");

    /// <summary>Whether something is being shown.</summary>
    public static bool Active => target != null;

    /// <summary>
    /// What is being shown, for the page to read back: the position, label and range the seed
    /// map asked for.
    /// </summary>
    public static TrackInfo? Current => target == null
        ? null
        : new TrackInfo { X = target.X, Z = target.Z, Label = target.Label, ClearWithin = target.ClearWithin ?? 0f };

    /// <summary>Carries out one request on the game's frame; leaves the answer for the server.</summary>
    public static void Execute(TrackCommand command, float defaultClearWithin)
    {
        try
        {
            var world = ZNet.instance ? (World?)Capture.WorldField.GetValue(null) : null;

            if (world == null || !Chat.instance)
            {
                command.Status = 409;
                command.Response = Json.Error("no-world", "Load a world first; the game has no world to show the target in.");
                return;
            }

            var wasShown = target != null;
            // Every request first drops the old ping; a request with no target just clears it.
            Clear();

            if (command.Target != null)
            {
                target = command.Target;
                // A range given by the page is kept as is; only a missing one takes the config
                // value, raised to at least 0.
                target.ClearWithin ??= Mathf.Max(0f, defaultClearWithin);
                // The world uid is stored so Tick can drop the ping once the world changes.
                worldUid = world.m_uid;
                Show();
            }

            command.Status = 200;
            command.Response = command.Target != null
                ? "{\"ok\":true,\"tracking\":true}"
                : "{\"ok\":true,\"cleared\":" + (wasShown ? "true" : "false") + '}';
        }
        catch (Exception exception) // the game's text list is its own state
        {
            command.Status = 500;
            command.Response = Json.Error("failed", exception.Message);
        }
    }

    /// <summary>Keeps the ping shown and its distance current; true when it was removed.</summary>
    public static bool Tick(float dt)
    {
        if (target == null)
        {
            return false;
        }

        var world = ZNet.instance ? (World?)Capture.WorldField.GetValue(null) : null;

        // Leaving or switching worlds clears the ping, and the caller is told that pins changed.
        if (world == null || world.m_uid != worldUid || !Chat.instance)
        {
            // Gone with the world.
            Clear();
            return true;
        }

        var player = Player.m_localPlayer;
        float metres = float.NaN;

        if (player)
        {
            var at = player.transform.position;
            metres = Mathf.Sqrt((at.x - target.X) * (at.x - target.X) + (at.z - target.Z) * (at.z - target.Z));

            // A range of 0 never clears; otherwise the ping goes once the player's XZ distance is
            // within it, e.g. 5 m.
            if (target.ClearWithin is > 0f and var within && metres <= within)
            {
                Clear();
                return true;
            }
        }

        var text = Find();

        if (text == null)
        {
            // The game may have dropped the text, so it is added again and looked up once more; if
            // it is still absent, the next frame tries again.
            Show();
            text = Find();

            if (text == null)
            {
                return false;
            }
        }

        // Its timer held at zero so the game does not age it out while it is kept.
        text.m_timer = 0f;

        // The ground is read again on each text update, every 0.25 s, so the height follows
        // terrain as it loads.
        if (float.IsNaN(groundY) || textWait <= 0f)
        {
            groundY = Ground();
        }

        text.m_position = new Vector3(target.X, groundY + Lift, target.Z);

        textWait -= dt;

        if (textWait <= 0f)
        {
            textWait = TextInterval;

            // The distance when there is a player to measure from.
            var line = float.IsNaN(metres) ? "" : TrackArgs.Distance(metres);

            if (line != shown)
            {
                shown = line;
                text.m_text = line;
                // The game's private refresh is called only when the text changed, not every
                // frame.
                UpdateField.Invoke(Chat.instance, new object[] { text });
            }
        }

        return false;
    }

    /// <summary>
    /// Stops showing whatever is showing -- the text and its on-screen element -- and forgets it.
    /// </summary>
    public static void Clear()
    {
        // State is reset before the text is looked up, so the ping is forgotten even if no text is
        // found.
        target = null;
        shown = null;
        groundY = float.NaN;

        var text = Find();

        if (text == null)
        {
            return;
        }

        if (text.m_gui)
        {
            // The GUI element is destroyed along with the list entry; removing only the entry
            // would leave its on-screen label behind.
            UnityEngine.Object.Destroy(text.m_gui);
        }

        Chat.instance.WorldTexts.Remove(text);
    }

    /// <summary>
    /// Adds the game's own in-world ping text at the target, under <see cref="SenderId"/>, named
    /// with the label through the local user's info.
    /// </summary>
    private static void Show()
    {
        groundY = Ground();
        shown = null;
        textWait = 0f;
        var at = new Vector3(target!.X, groundY + Lift, target.Z);

        var info = UserInfo.GetLocalUser();
        // An empty label is shown as "?".
        var user = new UserInfo { Name = target.Label.Length > 0 ? target.Label : "?", UserId = info.UserId };

        AddText.Invoke(Chat.instance, new object[]
        {
            null!, SenderId, at, Talker.Type.Ping, user, "",
        });
    }

    private static Chat.WorldTextInstance? Find()
    {
        if (!Chat.instance)
        {
            return null;
        }

        foreach (var text in Chat.instance.WorldTexts)
        {
            if (text.m_talkerID == SenderId)
            {
                return text;
            }
        }

        return null;
    }

    /// <summary>
    /// The ground height at the target where the game has it loaded, else the world generator's
    /// height there; never below the water level.
    /// </summary>
    private static float Ground()
    {
        var at = new Vector3(target!.X, 0f, target.Z);
        // With no ZoneSystem, 30 is the fallback water level.
        var water = ZoneSystem.instance ? ZoneSystem.instance.m_waterLevel : 30f;

        if (!ZoneSystem.instance || !ZoneSystem.instance.GetGroundHeight(at, out var height))
        {
            height = WorldGenerator.instance != null
                ? WorldGenerator.instance.GetHeight(target.X, target.Z)
                : water;
        }

        // Over water, the text sits at the water surface rather than on the sea floor.
        return Mathf.Max(height, water);
    }
}
