using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace LiveSeedMap
{
    /// A placed object's row as the scan read it, with the building prefab referenced by index.
    public struct PieceRow
    {
        public int Prefab, Creator;
        public float X, Y, Z;
        public float QX, QY, QZ, QW;

        public bool Same(PieceRow other)
        {
            return other.Prefab == Prefab && other.Creator == Creator
                && other.X == X && other.Y == Y && other.Z == Z
                && other.QX == QX && other.QY == QY && other.QZ == QZ && other.QW == QW;
        }
    }

    /// Identity for the book: the prefab and its position rounded to centimetres, so small wobble
    /// in the scan is the same piece rather than a rebuilt one.
    public readonly struct PieceKey : System.IEquatable<PieceKey>
    {
        public readonly int Prefab;
        public readonly int X, Y, Z;

        public PieceKey(int prefab, float x, float y, float z)
        {
            Prefab = prefab;
            // Rounds to whole centimetres, so 1.234 becomes 123 and 1.236 becomes 124; wobble
            // across a rounding boundary still gives a different key.
            X = (int)System.Math.Round(x * 100f);
            Y = (int)System.Math.Round(y * 100f);
            Z = (int)System.Math.Round(z * 100f);
        }

        public bool Equals(PieceKey other) { return Prefab == other.Prefab && X == other.X && Y == other.Y && Z == other.Z; }
        public override bool Equals(object obj) { return obj is PieceKey k && Equals(k); }
        /// <summary>
        /// Mixes the four ints with multiplier 397; overflow wraps silently, as the default
        /// unchecked context allows.
        /// </summary>
        public override int GetHashCode() { return ((Prefab * 397 ^ X) * 397 ^ Y) * 397 ^ Z; }
    }

    /// One structure set's whole record as it is written out.
    public sealed class FrozenBuildings
    {
        public string World;
        public int Version;
        public string[] Prefabs;
        public long[] Creators;
        public PieceRow[] Rows;
    }

    /// Everything this session knows of one world's structures, keyed so a piece that stays is one
    /// record rather than many.
    public sealed class BuildingBook
    {
        /// How long a piece must be absent from a loaded area before it is dropped.
        public const float MissingSeconds = 10f;

        readonly List<string> prefabs = new List<string>();
        readonly Dictionary<string, int> prefabIndex = new Dictionary<string, int>(System.StringComparer.Ordinal);
        readonly List<long> creators = new List<long>();
        readonly Dictionary<long, int> creatorIndex = new Dictionary<long, int>();
        readonly Dictionary<PieceKey, PieceRow> pieces = new Dictionary<PieceKey, PieceRow>();
        readonly Dictionary<PieceKey, float> missing = new Dictionary<PieceKey, float>();

        bool changed;

        public BuildingBook(string world)
        {
            World = world;
            // The starting Version comes from the tick count, so two books made at different times
            // are unlikely to share Version numbers.
            Version = System.Environment.TickCount;
        }

        public string World { get; }
        public int Count { get { return pieces.Count; } }
        public int Version { get; private set; }

        public int PrefabIndex(string prefab)
        {
            if (prefabIndex.TryGetValue(prefab, out int i)) return i;
            prefabs.Add(prefab);
            return prefabIndex[prefab] = prefabs.Count - 1;
        }

        int CreatorIndex(long creator)
        {
            if (creatorIndex.TryGetValue(creator, out int i)) return i;
            creators.Add(creator);
            return creatorIndex[creator] = creators.Count - 1;
        }

        /// A piece as seen this pass — kept if new or moved, ignored if unchanged. Returns the key it
        /// lives under.
        public PieceKey Observe(string prefab, float x, float y, float z,
            float qx, float qy, float qz, float qw, long creator)
        {
            var row = new PieceRow
            {
                Prefab = PrefabIndex(prefab), Creator = CreatorIndex(creator),
                X = x, Y = y, Z = z, QX = qx, QY = qy, QZ = qz, QW = qw,
            };
            var key = new PieceKey(row.Prefab, x, y, z);
            // Seeing the piece again cancels any absence timer, even when its row is unchanged and
            // nothing else happens.
            missing.Remove(key);
            // Exact float comparison: any change in rotation, creator or sub-centimetre position
            // rewrites the row and bumps Version, though the key stays the same.
            if (pieces.TryGetValue(key, out PieceRow prior) && prior.Same(row)) return key;
            pieces[key] = row;
            Changed();
            return key;
        }

        /// A piece announced gone; returns whether the book held it.
        public bool Remove(string prefab, float x, float y, float z)
        {
            // A prefab name never indexed cannot have any piece, so nothing is registered for it
            // here.
            if (!prefabIndex.TryGetValue(prefab, out int index)) return false;
            var key = new PieceKey(index, x, y, z);
            missing.Remove(key);
            if (!pieces.Remove(key)) return false;
            Changed();
            return true;
        }

        /// Drops pieces not present this pass. A complete pass removes them at once; otherwise a
        /// piece leaves only after it has been missing from a loaded area for long enough.
        public bool Sweep(HashSet<PieceKey> present, System.Func<float, float, bool> loaded,
            float elapsed, bool complete)
        {
            var gone = new List<PieceKey>();
            foreach (var pair in pieces)
            {
                if (present.Contains(pair.Key)) continue;
                // A complete pass skips the loaded check and the timer, dropping every absent
                // piece at once.
                if (complete) { gone.Add(pair.Key); continue; }
                // A piece in an unloaded area cannot be seen, so its timer is cleared rather than
                // paused; it must be missing for a full MissingSeconds after its area loads again.
                if (!loaded(pair.Value.X, pair.Value.Z)) { missing.Remove(pair.Key); continue; }
                missing.TryGetValue(pair.Key, out float seen);
                seen += elapsed;
                // With elapsed 4 per pass, a missing piece survives passes at 4 and 8 and is
                // dropped on the third, at 12.
                if (seen >= MissingSeconds) gone.Add(pair.Key); else missing[pair.Key] = seen;
            }
            // Removal waits until after the loop because the dictionary cannot be changed while it
            // is being enumerated.
            foreach (var key in gone) { pieces.Remove(key); missing.Remove(key); }
            if (gone.Count > 0) Changed();
            return gone.Count > 0;
        }

        /// Whether anything the book would write differs from the last time this asked.
        public bool TakeChanged()
        {
            bool had = changed;
            changed = false;
            return had;
        }

        /// <summary>
        /// Every write-relevant change both sets the flag read by TakeChanged and advances Version.
        /// </summary>
        void Changed() { changed = true; Version++; }

        public FrozenBuildings Freeze()
        {
            // The arrays are copies, so the frozen record can be written out while the book keeps
            // changing.
            return new FrozenBuildings
            {
                World = World, Version = Version,
                Prefabs = prefabs.ToArray(), Creators = creators.ToArray(),
                Rows = pieces.Values.ToArray(),
            };
        }

        // Compact arrays, coordinates to centimetres, rotations to four places, one array per row.

        public static void WritePieces(JsonWriter w, PieceRow[] rows)
        {
            w.WriteStartArray();
            foreach (var row in rows)
            {
                w.WriteStartArray();
                w.WriteValue(row.Prefab);
                w.WriteValue(row.Creator);
                // Rounding to two places matches the centimetre grid of PieceKey, so a reloaded
                // row keys to the same piece.
                w.WriteValue(System.Math.Round(row.X, 2));
                w.WriteValue(System.Math.Round(row.Y, 2));
                w.WriteValue(System.Math.Round(row.Z, 2));
                w.WriteValue(System.Math.Round(row.QX, 4));
                w.WriteValue(System.Math.Round(row.QY, 4));
                w.WriteValue(System.Math.Round(row.QZ, 4));
                w.WriteValue(System.Math.Round(row.QW, 4));
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }

        /// The frozen record as JSON text.
        public static string ToFile(FrozenBuildings frozen)
        {
            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw))
            {
                w.WriteStartObject();
                w.WritePropertyName("world"); w.WriteValue(frozen.World);
                w.WritePropertyName("prefabs");
                w.WriteStartArray();
                foreach (var p in frozen.Prefabs) w.WriteValue(p);
                w.WriteEndArray();
                w.WritePropertyName("creators");
                w.WriteStartArray();
                // Creators are written as strings so 64-bit values reach JSON readers that hold
                // numbers as doubles without losing precision.
                foreach (var c in frozen.Creators) w.WriteValue(c.ToString(CultureInfo.InvariantCulture));
                w.WriteEndArray();
                w.WritePropertyName("pieces");
                WritePieces(w, frozen.Rows);
                w.WriteEndObject();
            }
            return sw.ToString();
        }

        /// A saved book, or an empty one when there is nothing usable or it belongs to another world.
        /// Unreadable text degrades to empty.
        public static BuildingBook Load(string text, string world)
        {
            var book = new BuildingBook(world);
            if (string.IsNullOrEmpty(text)) return book;
            try
            {
                var root = JObject.Parse(text);
                // A record saved for another world yields an empty book rather than mixing
                // structures between worlds.
                if ((string)root["world"] != world) return book;
                if (!(root["prefabs"] is JArray prefabList)) return book;
                if (!(root["creators"] is JArray creatorList)) return book;
                if (!(root["pieces"] is JArray rows)) return book;
                var prefabs = prefabList.Select(n => (string)n).ToArray();
                // A creator string that does not parse becomes 0 instead of failing the whole
                // load.
                var creators = creatorList.Select(i =>
                        long.TryParse((string)i, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : 0L).ToArray();
                foreach (var row in rows.OfType<JArray>())
                {
                    // Rows too short for all nine fields are skipped one by one rather than
                    // aborting the load.
                    if (row.Count < 9) continue;
                    int prefab = (int)row[0], creator = (int)row[1];
                    // Rows pointing outside the saved tables, or to an empty prefab name, are
                    // dropped; indices are rebuilt through Observe, so they may differ from the
                    // file.
                    if (prefab < 0 || prefab >= prefabs.Length || string.IsNullOrEmpty(prefabs[prefab])) continue;
                    if (creator < 0 || creator >= creators.Length) continue;
                    book.Observe(prefabs[prefab],
                        (float)row[2], (float)row[3], (float)row[4],
                        (float)row[5], (float)row[6], (float)row[7], (float)row[8],
                        creators[creator]);
                }
            }
            catch (System.Exception ex) when (ex is JsonException || ex is System.FormatException
                || ex is System.InvalidCastException || ex is System.OverflowException || ex is System.ArgumentException)
            {
                // Any parse or cast failure discards the rows already read and returns a fresh
                // empty book.
                return new BuildingBook(world);
            }
            // Observe marked the loaded pieces as changed; clearing the flag keeps a fresh load
            // from counting as a change, though Version stays advanced.
            book.changed = false;
            return book;
        }
    }
}
