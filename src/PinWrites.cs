using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace LiveSeedMap;

/// <summary>
/// Adds, removes and checks off pins on the game's own map. The web page asks for it through
/// <c>/v1/pins</c> (<see cref="LiveServer"/>); the game keeps its pins in <c>Minimap.m_pins</c>,
/// so a pin added here is saved with the world like any other.
/// </summary>
public static class PinWrites
{
    /// <summary>A pin is the pin asked for only this close, in metres.</summary>
    public const float MatchRadius = 1f;

    /// <summary>
    /// Looked up once by name; null when the game has no such field, and the refresh at the end is
    /// then skipped.
    /// </summary>
    private static readonly FieldInfo UpdateField = AccessTools.Field(typeof(Minimap), "m_pinUpdateRequired");

    /// <summary>Carries out one request on the game's frame; fills in the answer for the server.</summary>
    public static void Execute(PinCommand command)
    {
        // Runs on the game's frame, so anything the game throws becomes a 500 answer rather than
        // reaching the plugin's Update.
        try
        {
            Run(command);
        }
        catch (Exception exception) // the game's state is its own
        {
            command.Status = 500;
            command.Response = Json.Error("failed", exception.Message);
        }
    }

    private static void Run(PinCommand command)
    {
        // Unity objects compare false once destroyed, so this also catches a map or player torn
        // down between worlds.
        if (!Minimap.instance || !Player.m_localPlayer)
        {
            command.Status = 409;
            command.Response = Json.Error("no-world", "Load a world first; the game has no map open.");
            return;
        }

        var args = PinArgs.Parse(command.Body, out var error);

        if (args == null)
        {
            command.Status = 400;
            command.Response = error;
            return;
        }

        // Check has no meaning without a value; the default branch below relies on this test to
        // read Checked safely.
        if (command.Action == PinCommand.Kind.Check && !args.Checked.HasValue)
        {
            command.Status = 400;
            command.Response = Json.Error("bad-request", "\"checked\" must be true or false.");
            return;
        }

        var minimap = Minimap.instance;
        // Height plays no part: matching uses the XZ distance only, so y is left at zero.
        Vector3 at = new Vector3(args.X, 0f, args.Z);

        // The players' own saved pins of the same type and name at that place.
        List<Minimap.PinData> matching = ((List<Minimap.PinData>)Capture.PinsField.GetValue(minimap))
            .Where(pin => pin.m_save && pin.m_ownerID == 0 && (int)pin.m_type == args.Type
                       && pin.m_name == args.Name && Utils.DistanceXZ(pin.m_pos, at) <= MatchRadius)
            .ToList();

        // Every branch below succeeds, even when nothing matched; the count in the answer tells
        // the page what happened.
        command.Status = 200;

        switch (command.Action)
        {
            case PinCommand.Kind.Add:
                // No second pin where one already is.
                if (matching.Count == 0)
                {
                    // Owner 0 and the save flag make it a player's own saved pin, the same kind
                    // the match above looks for.
                    minimap.AddPin(at, (Minimap.PinType)args.Type, args.Name, true,
                        args.Checked ?? false, 0L, default);
                }
                // Adding where one already is marks it, when a mark is given.
                else if (args.Checked.HasValue)
                {
                    foreach (Minimap.PinData pin in matching)
                        pin.m_checked = args.Checked.Value;
                }

                // Added is true only when no pin matched, so a repeated add reports false and adds
                // nothing.
                command.Response = "{\"ok\":true,\"added\":" + (matching.Count == 0 ? "true" : "false") + '}';
                break;

            case PinCommand.Kind.Remove:
                // The list was copied with ToList, so removing from the game's pin list here does
                // not disturb this loop.
                foreach (Minimap.PinData pin in matching)
                    minimap.RemovePin(pin);

                command.Response = "{\"ok\":true,\"removed\":" + matching.Count.ToString(CultureInfo.InvariantCulture) + '}';
                break;

            default:
                // Only Check reaches here, and the test above made sure Checked has a value.
                foreach (Minimap.PinData pin in matching)
                    pin.m_checked = args.Checked!.Value;

                command.Response = "{\"ok\":true,\"changed\":" + matching.Count.ToString(CultureInfo.InvariantCulture) + '}';
                break;
        }

        // Asks the game to refresh its pins.
        try
        {
            // Skipped when the field lookup came back null; the pins still change, but the map
            // redraws them later.
            UpdateField?.SetValue(minimap, true);
        }
        catch (Exception) // the game switched the field off
        {
        }
    }
}
