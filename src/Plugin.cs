using System;
using System.Linq;
using System.Net.Sockets;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace LiveSeedMap;

/// <summary>
/// The Guid and Version constants name this plugin to BepInEx.
/// </summary>
[BepInPlugin(Guid, "Realtime Map from seed", Version)]
public sealed class Plugin : BaseUnityPlugin
{
    public const string Guid = "wiki.jalvivex.liveseedmap";
    public const string Version = "1.5.3";
    public const int Port = 45892;
    /// <summary>
    /// Caps how often snapshots go out: an Interval set below 0.1 still waits 0.1 seconds.
    /// </summary>
    public const float MinInterval = 0.1f;

    private ConfigEntry<float> interval = null!;
    private ConfigEntry<bool> allowPinWrites = null!;
    private ConfigEntry<KeyboardShortcut> showOnMapKey = null!;
    private ConfigEntry<bool> allowTracking = null!;
    private ConfigEntry<float> clearWithin = null!;
    private LiveServer? server;
    private float wait;
    private string? portalError;
    private string? buildingError;
    private string? trackError;

    private void Awake()
    {
        interval = Config.Bind("Link", "Interval", 0.25f,
            $"Seconds between updates sent to the map; at least {MinInterval}.");
        var origins = Config.Bind("Link", "Origins", "https://jalvivex.wiki",
            "Web pages allowed to read your game, separated by commas.");
        allowPinWrites = Config.Bind("Pins", "AllowPinWrites", false,
            "Let the seed map add, remove and check off your own map pins (fire, house, hammer, dot " +
            "and portal). Off: the map only reads them.");

        showOnMapKey = Config.Bind("Keys", "ShowOnMapKey", new KeyboardShortcut(KeyCode.J),
            "Point at an item (inventory, chest, crafting list, on the ground) or a creature and " +
            "press this key to show it on the seed map.");

        // On by default, unlike pin writes: a ping only you see changes nothing in the world.
        allowTracking = Config.Bind("Track", "AllowTracking", true,
            "Let the seed map show a target in your game as a ping only you see, with its distance. " +
            "It changes nothing in the world.");
        // A negative value is raised to 0 when it is used (see Track.Execute), which means the
        // target is kept until the map removes it.
        clearWithin = Config.Bind("Track", "ClearWithin", 0f,
            "Metres from a tracked target at which the game removes it, when the seed map does not say; " +
            "0 keeps it until the map removes it.");

        // Origins are split on commas; LiveServer trims each one and drops a trailing "/".
        server = new LiveServer(Port, origins.Value.Split(','), Logger)
        {
            PinWritesAllowed = () => allowPinWrites.Value,
            PortalsJson = () => Portals.Json,
            BuildingsJson = Buildings.Json,
            TrackingAllowed = () => allowTracking.Value,
        };

        try
        {
            server.Start();
        }
        catch (SocketException exception)
        {
            Logger.LogError($"Port {Port} on 127.0.0.1 is taken by another program; the seed map " +
                            $"reaches this game once it is free: {exception.Message}");
            // With no server, Update still keeps up the portals, buildings and ping, but answers
            // no requests.
            server = null;
        }
    }

    private void Update()
    {
        // Watches the world for portals and build pieces on their own clock, so the map has them
        // even while no page is open. Each keeps its own error: a failure here neither takes the
        // map down nor is logged every frame.
        try
        {
            Portals.Tick(Time.unscaledTime, Logger);
            portalError = null;
        }
        catch (Exception exception)
        {
            // An error is logged only when its message differs from the last one, so a repeating
            // failure shows up once.
            if (exception.Message != portalError) Logger.LogError(exception);
            portalError = exception.Message;
        }

        try
        {
            Buildings.Tick(Time.unscaledTime, Logger);
            buildingError = null;
        }
        catch (Exception exception)
        {
            if (exception.Message != buildingError) Logger.LogError(exception);
            buildingError = exception.Message;
        }

        // The tracked target's clearing rule and distance text; true when it was removed.
        bool pinsChanged = false;

        try
        {
            // Done before the server check, so the ping clears and updates even when the port
            // could not be taken.
            pinsChanged = Track.Tick(Time.unscaledDeltaTime);
        }
        catch (Exception exception)
        {
            if (exception.Message != trackError) Logger.LogError(exception);
            trackError = exception.Message;
        }

        if (server == null)
        {
            return;
        }

        // Taken whether or not a page is open -- the requests wait on the server thread until they are.
        while (server.TryTakeCommand(out var command))
        {
            // A request whose wait ran out on the server thread is skipped, but Done is still set
            // so the thread is never left blocked.
            if (!command.Abandoned)
            {
                PinWrites.Execute(command);
                pinsChanged = true; // sent with the next update
            }

            // Set in every case; a request thread waiting on Done would otherwise wait until it
            // times out.
            command.Done.Set();
        }

        while (server.TryTakeTrack(out var command))
        {
            if (!command.Abandoned)
            {
                Track.Execute(command, clearWithin.Value);
                pinsChanged = true; // the answer names what is shown and its range
            }

            command.Done.Set();
        }

        // The setting is the off button: a ping showing when it is switched off goes.
        if (!allowTracking.Value && Track.Active)
        {
            // Checked every frame, so turning the setting off takes effect without a restart or a
            // request.
            Track.Clear();
            pinsChanged = true;
        }

        while (server.TryTakeExplored(out var command))
        {
            try
            {
                if (!command.Abandoned)
                {
                    // Errors are caught per request, so one failure still sets Done and leaves the
                    // next requests to run.
                    command.Planes = Explored.Read(Time.unscaledTime);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception);
            }

            command.Done.Set();
        }

        // Taken and answered like the others -- the request waits on the server thread until this
        // is done or its wait runs out.
        while (server.TryTakeNearby(out var command))
        {
            try
            {
                if (!command.Abandoned)
                {
                    command.Json = Nearby.Read(command.Range);
                }
            }
            catch (Exception exception)
            {
                Logger.LogError(exception);
            }

            command.Done.Set();
        }

        // Nothing to send while no page is open.
        if (!server.HasClients)
        {
            return;
        }

        ShowOnMap();

        // A page picks up pin changes -- added, removed, checked -- on the next frame,
        // not at the interval.
        wait -= Time.unscaledDeltaTime;

        // A pin or ping change skips the remaining wait, so the page sees it on this frame.
        if (wait > 0f && !pinsChanged)
        {
            return;
        }

        // The wait starts again after each send, so with the default interval of 0.25 about four
        // snapshots go out per second.
        wait = Mathf.Max(MinInterval, interval.Value);

        try
        {
            Snapshot snapshot = Capture.Take();
            snapshot.PinWrites = allowPinWrites.Value; // off by default; changeable without a restart
            snapshot.FocusKey = Json.KeyLabel(showOnMapKey.Value);
            snapshot.Tracking = allowTracking.Value;
            server.Publish(snapshot);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception);
        }
    }

    /// <summary>
    /// Sends what the player points at to the seed map when the chosen key, with all its
    /// modifiers held, is pressed. Skipped while the player is typing.
    /// </summary>
    private void ShowOnMap()
    {
        KeyboardShortcut shortcut = showOnMapKey.Value;

        // ZInput may not exist yet at the main menu; an unbound key of None turns the feature off.
        if (shortcut.MainKey == KeyCode.None || ZInput.instance == null
            || !ZInput.GetKeyDown(shortcut.MainKey))
        {
            return;
        }

        // Every modifier must be held; with none configured, Any is false and the main key alone
        // is enough.
        if (shortcut.Modifiers.Any(modifier => !ZInput.GetKey(modifier)))
        {
            return;
        }

        // A key pressed while typing is not asking for the map (<see cref="Focus.Typing"/>).
        try
        {
            if (Focus.Typing())
            {
                return;
            }

            FocusTarget? target = Focus.Find();

            if (target == null || string.IsNullOrEmpty(target.Prefab))
            {
                return;
            }

            // The server is non-null here: Update returns early when it is null, before ShowOnMap
            // is called.
            server!.PublishFocus(target);
        }
        catch (Exception exception)
        {
            Logger.LogError(exception);
        }
    }

    private void OnDestroy()
    {
        // Writes any portal change not yet on disk, since the ten-second save clock would not run
        // again.
        Portals.Flush();
        Buildings.Flush();

        // The ping goes with the plugin.
        try
        {
            Track.Clear();
        }
        catch (Exception)
        {
            // the chat's text list is the game's
        }

        server?.Stop();
    }
}
