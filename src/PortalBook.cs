using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LiveSeedMap;

/// <summary>
/// One portal as it was seen: what it is, where, its tag, whether it is linked and where it sends.
/// </summary>
public sealed class PortalRecord
{
    public string Prefab = null!;
    public float X, Y, Z;
    public string Tag = "";
    public bool Linked;
    /// <summary>The destination's <see cref="PortalBook.Key"/>, from the destination portal's own position.</summary>
    public string? To;

    public string Key => PortalBook.Key(Prefab, X, Y, Z);

    /// <summary>
    /// Exact float comparison: positions that round to the same Key but differ slightly still count
    /// as a change and rewrite the record.
    /// </summary>
    public bool Same(PortalRecord other) =>
        other != null && other.Prefab == Prefab && other.X == X && other.Y == Y && other.Z == Z
        && other.Tag == Tag && other.To == To && other.Linked == Linked;
}

/// <summary>
/// The portals of one world: where each one is, its tag, and where it goes. Built without the
/// game's types; those and the file live in <see cref="Portals"/>.
/// </summary>
public sealed class PortalBook
{
    /// <summary>How long a portal in loaded range must be missing from the index before it counts as gone.</summary>
    public const float MissingSeconds = 10f;

    /// <summary>
    /// Keyed by PortalBook.Key, so two portals of one prefab within 0.05 m on every axis share one
    /// entry.
    /// </summary>
    private readonly Dictionary<string, PortalRecord> portals = new(StringComparer.Ordinal);
    /// <summary>
    /// Seconds each loaded portal has been absent from the index; reset whenever it is seen,
    /// removed or out of range.
    /// </summary>
    private readonly Dictionary<string, float> missing = new(StringComparer.Ordinal);
    private bool changed;

    /// <summary>
    /// World is the uid as a string; Load rejects any file whose "world" does not equal it.
    /// </summary>
    public PortalBook(string world) => World = world;

    public string World { get; }
    public int Count => portals.Count;
    /// <summary>The portal set's stamp -- a hash of what is written.</summary>
    public int Version { get; private set; }
    public IEnumerable<PortalRecord> All => portals.Values;

    /// <summary>Where a portal is, in the form both sides write the other portal's position down as.</summary>
    public static string Key(string prefab, float x, float y, float z) =>
        $"{prefab}@{x.ToString("F1", CultureInfo.InvariantCulture)},{y.ToString("F1", CultureInfo.InvariantCulture)},{z.ToString("F1", CultureInfo.InvariantCulture)}";

    public PortalRecord? Get(string key) =>
        key != null && portals.TryGetValue(key, out var record) ? record : null;

    /// <summary>
    /// Records a portal -- new, retagged, or linked -- returning whether what would be written
    /// changed; a portal seen again is no longer missing.
    /// </summary>
    public bool Observe(PortalRecord record)
    {
        // A record read from the index again clears any missing time, even when nothing else about
        // it changed.
        var key = record.Key;
        missing.Remove(key);

        if (portals.TryGetValue(key, out var existing))
        {
            if (existing.Same(record))
            {
                return false;
            }
        }

        portals[key] = record;
        return Changed();
    }

    public bool Remove(string key)
    {
        missing.Remove(key);
        // Changed is called only when a key was actually there, so removing an unknown portal
        // leaves Version alone.
        return portals.Remove(key) && Changed();
    }

    /// <summary>
    /// Drops the portals the index no longer names: at once when the index is complete, else
    /// once a loaded one has been missing for <see cref="MissingSeconds"/>; unloaded ones stay.
    /// </summary>
    public bool Sweep(ICollection<string> present, Func<PortalRecord, bool> loaded, float elapsed, bool complete)
    {
        var gone = new List<string>();

        // Entries are only collected here and removed after the loop, because a Dictionary cannot
        // be changed while it is enumerated.
        foreach (var (key, record) in portals)
        {
            if (present.Contains(key))
            {
                missing.Remove(key);
            }
            // A complete index settles the whole set at once.
            else if (complete)
            {
                gone.Add(key);
            }
            else if (!loaded(record))
            {
                // Out of loaded range, absence proves nothing, so the portal is kept and its count
                // starts again from zero.
                missing.Remove(key); // out of loaded range the index says nothing about it
            }
            else if ((missing.TryGetValue(key, out var seconds) ? seconds : 0f) + elapsed >= MissingSeconds)
            {
                gone.Add(key);
            }
            else
            {
                missing[key] = seconds + elapsed;
            }
        }

        foreach (var key in gone)
        {
            portals.Remove(key);
            missing.Remove(key);
        }

        // Changed runs only when something was dropped, so a sweep that removes nothing keeps the
        // same Version.
        return gone.Count > 0 && Changed();
    }

    /// <summary>The set changed since it was last asked? Once per ask.</summary>
    public bool TakeChanged()
    {
        var was = changed;
        changed = false;
        return was;
    }

    /// <summary>
    /// Version is recomputed after every change, so it stays equal to a hash of the JSON the file
    /// and page receive.
    /// </summary>
    private bool Changed()
    {
        changed = true;
        Version = Hash(PortalsArray());
        return true;
    }

    /// <summary>One FNV-1a hash over <paramref name="text"/>.</summary>
    private static int Hash(string text)
    {
        // 2166136261 and 16777619 are the 32-bit FNV-1a offset basis and prime; unchecked lets the
        // multiply wrap.
        var value = unchecked((int)2166136261);

        foreach (var octet in Encoding.UTF8.GetBytes(text))
        {
            value = unchecked((value ^ octet) * 16777619);
        }

        return value;
    }

    private string PortalsArray()
    {
        var buffer = new StringWriter(CultureInfo.InvariantCulture);

        using (var writer = new JsonTextWriter(buffer))
        {
            writer.WriteStartArray();

            // Sorted by key in ordinal order, so the same set always serialises, and hashes, the
            // same way whatever its insertion order.
            foreach (var (key, record) in portals.OrderBy(p => p.Key, StringComparer.Ordinal))
            {
                writer.WriteStartObject();
                writer.WritePropertyName("id"); writer.WriteValue(key);
                writer.WritePropertyName("prefab"); writer.WriteValue(record.Prefab);
                writer.WritePropertyName("x"); writer.WriteValue(record.X);
                writer.WritePropertyName("y"); writer.WriteValue(record.Y);
                writer.WritePropertyName("z"); writer.WriteValue(record.Z);
                writer.WritePropertyName("tag"); writer.WriteValue(record.Tag ?? "");
                writer.WritePropertyName("linked"); writer.WriteValue(record.Linked);
                writer.WritePropertyName("to");

                if (record.To == null)
                {
                    writer.WriteNull();
                }
                else
                {
                    writer.WriteValue(record.To);
                }

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        return buffer.ToString();
    }

    public string ToJson()
    {
        var buffer = new StringWriter(CultureInfo.InvariantCulture);

        using (var writer = new JsonTextWriter(buffer))
        {
            writer.WriteStartObject();
            // "v" is the file format number; Load does not read it.
            writer.WritePropertyName("v"); writer.WriteValue(1);
            writer.WritePropertyName("world"); writer.WriteValue(World);
            writer.WritePropertyName("version"); writer.WriteValue(Version);
            writer.WritePropertyName("portals"); writer.WriteRawValue(PortalsArray());
            writer.WriteEndObject();
        }

        return buffer.ToString();
    }

    /// <summary>Reads one saved set; anything unreadable, or one saved for another world, is no portals yet.</summary>
    public static PortalBook Load(string? text, string world)
    {
        var book = new PortalBook(world);

        if (string.IsNullOrEmpty(text))
        {
            return book;
        }

        try
        {
            var json = JObject.Parse(text);

            // A file for another world, or with no portals array, yields an empty book with
            // Version 0.
            if ((string?)json["world"] != world || json["portals"] is not JArray array)
            {
                return book;
            }

            foreach (var portal in array.OfType<JObject>())
            {
                var prefab = (string?)portal["prefab"];
                var x = (float?)portal["x"];
                var y = (float?)portal["y"];
                var z = (float?)portal["z"];

                // Entries missing prefab or any coordinate are skipped; the rest of the file is
                // still loaded.
                if (string.IsNullOrEmpty(prefab) || x == null || y == null || z == null)
                {
                    continue;
                }

                var record = new PortalRecord
                {
                    Prefab = prefab,
                    X = x.Value,
                    Y = y.Value,
                    Z = z.Value,
                    Tag = (string?)portal["tag"] ?? "",
                    Linked = (bool?)portal["linked"] ?? false, // files without it predate them
                    To = (string?)portal["to"],
                };

                // Indexer, not Add: two saved entries with the same key leave the last one and
                // throw nothing.
                book.portals[record.Key] = record;
            }
        }
        catch (JsonException)
        {
            // A parse error partway through discards everything read so far rather than keeping
            // part of the set.
            return new PortalBook(world);
        }

        // The version is rebuilt from what was kept, not read from the file; an empty book keeps
        // 0.
        if (book.portals.Count > 0)
        {
            book.Version = Hash(book.PortalsArray());
        }

        return book;
    }
}

/// <summary>
/// Watches the world for portals: the game's own portal list (<see cref="ZDOMan.GetPortalList"/>),
/// named through <see cref="Game.m_portalPrefabs"/>, their links followed to the destination's
/// position, and <see cref="ZDOMan.m_onZDODestroyed"/> for a portal that is broken.
///
/// One scan per two seconds and at most one write per ten, on the plugin's clock
/// (<see cref="Plugin.Update"/>); the book is saved per world in the config folder.
/// </summary>
public static class Portals
{
    private const float ScanEvery = 2f;
    private const float SaveEvery = 10f;
    /// <summary>How long before a portal's missing destination is asked for again.</summary>
    private const float RequestAgain = 30f;
    /// <summary>
    /// Caps the destination requests per scan, so a client with many linked portals asks the server
    /// a few at a time.
    /// </summary>
    private const int RequestsPerScan = 8;

    private static readonly Dictionary<int, string> names = new();
    private static readonly Dictionary<ZDOID, float> requested = new();
    private static PortalBook? book;
    private static long worldUid;
    private static ZDOMan? hooked;
    private static Game? namesOf;
    private static float nextScan;
    private static float nextSave;
    private static bool unsaved;
    /// <summary>
    /// Volatile because the server thread reads it while the game thread swaps it.
    /// </summary>
    private static volatile string? json;
    private static BepInEx.Logging.ManualLogSource? log;

    /// <summary>What the page reads, from the game's thread; <c>null</c> between worlds.</summary>
    public static string? Json => json;
    /// <summary>The portal set's stamp, for the wire's own version number.</summary>
    public static int? Version => book?.Version;

    /// <summary>Called from the plugin's Update; a no-op between worlds.</summary>
    public static void Tick(float now, BepInEx.Logging.ManualLogSource logger)
    {
        log = logger;

        // The world comes through a reflected static field, only while ZNet is alive.
        var world = ZNet.instance ? (World?)Capture.WorldField.GetValue(null) : null;
        var zdos = ZDOMan.instance;

        // Nothing to read before the world is loaded.
        if (world == null || zdos == null || !Game.instance || !ZoneSystem.instance)
        {
            // Leave saves and unhooks once; later calls find book null and return at once.
            Leave();
            return;
        }

        if (book == null || world.m_uid != worldUid)
        {
            Join(world.m_uid);
        }

        // A new ZDOMan comes with each session, so the handler moves to it and earlier requests
        // are forgotten.
        if (hooked != zdos)
        {
            if (hooked != null)
            {
                hooked.m_onZDODestroyed -= Destroyed;
            }

            zdos.m_onZDODestroyed += Destroyed;
            hooked = zdos;
            requested.Clear();
        }

        if (now >= nextScan)
        {
            nextScan = now + ScanEvery;
            Scan(zdos, now);
        }

        // TakeChanged resets the flag, so the JSON is rebuilt and a save is scheduled once per
        // batch of changes.
        if (book!.TakeChanged())
        {
            json = book.ToJson();
            unsaved = true;
        }

        // Saves are held back to one per ten seconds; a change since the last save waits for the
        // next slot or for Flush.
        if (unsaved && now >= nextSave)
        {
            Save();
            nextSave = now + SaveEvery;
        }
    }

    /// <summary>Writes a change not yet saved into the world's file; for a closing.</summary>
    public static void Flush() => Save();

    private static void Join(long uid)
    {
        // Saves and drops the previous world's book before the next one is loaded.
        Leave();

        worldUid = uid;
        // The file and the book's World are named by the numeric uid, not by the world's name.
        string world = uid.ToString(CultureInfo.InvariantCulture);
        string? saved = null;

        try
        {
            if (File.Exists(FileOf(world)))
            {
                saved = File.ReadAllText(FileOf(world));
            }
        }
        catch (Exception exception)
        {
            log?.LogWarning($"Could not read the saved portals: {exception.Message}");
        }

        book = PortalBook.Load(saved, world);
        json = book.ToJson();
        // Zero makes the next Tick scan at once instead of waiting for the old clock.
        nextScan = 0f;
    }

    private static void Leave()
    {
        if (book == null)
        {
            return;
        }

        Save();

        if (hooked != null)
        {
            hooked.m_onZDODestroyed -= Destroyed;
        }

        hooked = null;
        book = null;
        json = null;
        requested.Clear();
    }

    private static string FileOf(string world) =>
        Path.Combine(Path.Combine(Paths.ConfigPath, "LiveSeedMap"), $"portals-{world}.json");

    private static void Save()
    {
        if (book == null || !unsaved)
        {
            return;
        }

        // Cleared before writing: a failed write is logged and not retried until something else
        // changes.
        unsaved = false;

        try
        {
            var file = FileOf(book.World);
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            // Written to a side file first, so a failure during the write leaves the old file
            // whole.
            var temporary = file + ".tmp";
            File.WriteAllText(temporary, book.ToJson());

            if (File.Exists(file))
            {
                File.Delete(file);
            }

            File.Move(temporary, file);
        }
        catch (Exception exception)
        {
            log?.LogWarning($"Could not save the portals: {exception.Message}");
        }
    }

    /// <summary>
    /// Every prefab a portal may be built from, by its hash -- from the game's own list
    /// (<see cref="Game.m_portalPrefabs"/>).
    /// </summary>
    private static Dictionary<int, string> Names()
    {
        // Rebuilt only when Game.instance is a different object; the prefab list comes from the
        // game.
        if (namesOf == Game.instance)
        {
            return names;
        }

        names.Clear();

        foreach (var prefab in Game.instance.m_portalPrefabs)
        {
            if (prefab)
            {
                names[prefab.name.GetStableHashCode()] = prefab.name;
            }
        }

        namesOf = Game.instance;
        return names;
    }

    private static void Scan(ZDOMan zdos, float now)
    {
        var names = Names();
        var visible = new HashSet<string>(StringComparer.Ordinal);
        int asks = 0;
        // The server holds every portal, so its index is complete and a missing destination is
        // never requested.
        bool own = ZNet.instance.IsServer();

        foreach (var zdo in zdos.GetPortalList())
        {
            if (zdo == null || !names.TryGetValue(zdo.GetPrefab(), out var prefab))
            {
                continue;
            }

            var position = zdo.GetPosition();
            var record = new PortalRecord
            {
                Prefab = prefab,
                X = position.x,
                Y = position.y,
                Z = position.z,
                Tag = zdo.GetString(ZDOVars.s_tag, ""),
            };

            var key = record.Key;
            visible.Add(key);

            // A link's target id may be set while the target's data is not loaded here, so Linked
            // does not depend on resolving it.
            var id = zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);

            if (!id.IsNone())
            {
                record.Linked = true;
                var far = zdos.GetZDO(id);

                if (far != null && names.TryGetValue(far.GetPrefab(), out var to))
                {
                    var there = far.GetPosition();
                    record.To = PortalBook.Key(to, there.x, there.y, there.z);
                }
                else
                {
                    // The destination's data is not here: keep the destination last read while the
                    // tag is the same, and on a client ask the server for it, a few at a time.
                    var before = book!.Get(key);

                    // A changed tag means a different pairing, so the remembered destination is
                    // dropped.
                    if (before != null && before.Linked && before.Tag == record.Tag)
                    {
                        record.To = before.To;
                    }

                    // Asks only for targets absent here, at most once per 30 s each.
                    if (far == null && !own && asks < RequestsPerScan
                        && (!requested.TryGetValue(id, out var when) || now - when >= RequestAgain))
                    {
                        zdos.RequestZDO(id);
                        requested[id] = now;
                        asks++;
                    }
                }
            }

            book!.Observe(record);
        }

        var player = Player.m_localPlayer;
        // 90% of the synced reach, so a portal right at the loading edge is treated as unloaded
        // rather than dropped.
        float reach = Capture.Reach(ZNet.instance.GetSyncedSimulationDistance(), ZoneSystem.instance.m_zoneSize) * 0.9f;
        var here = player ? player.transform.position : Vector3.zero;

        // Each scan counts as ScanEvery seconds toward MissingSeconds, whatever time actually
        // passed.
        book!.Sweep(visible,
            portal => player && Sq(portal.X - here.x) + Sq(portal.Z - here.z) <= reach * reach,
            ScanEvery, own);
    }

    private static float Sq(float value) => value * value;

    /// <summary>
    /// A destroyed portal, named through the same table the scan uses, is forgotten at once.
    /// </summary>
    private static void Destroyed(ZDO zdo)
    {
        try
        {
            if (book == null || zdo == null || !Names().TryGetValue(zdo.GetPrefab(), out var prefab))
            {
                return;
            }

            var position = zdo.GetPosition();
            // Keyed from the position as the destroyed object last reported it; a portal moved
            // since the last scan is not matched.
            book.Remove(PortalBook.Key(prefab, position.x, position.y, position.z));
        }
        catch (Exception exception) // the callback is the game's
        {
            log?.LogError(exception);
        }
    }
}
