/*
 * Keeps a per-world record of player-built pieces and pickable crops, found by scanning the loaded
 * ZDOs, and offers it as JSON. Tick drives everything from the game loop. It joins or leaves a
 * world's book as the world changes, scans every few seconds, and republishes a frozen snapshot
 * when the book reports a change. It also saves that snapshot to a per-world file on a chained
 * background task. Json reads only the snapshot fields that Publish sets, and shares a lock with
 * the background write. Each prefab's shape is built once by Describe from its colliders,
 * renderers and components, cached by name, and embedded raw in the JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace LiveSeedMap
{
    /// <summary>
    /// The buildings in the loaded ZDOs, kept in one book per world and saved to the config
    /// folder. A piece is recognised by its prefab, and who built it by the creator field the
    /// save already holds. Json serves the book together with the shape of each prefab.
    /// </summary>
    public static class Buildings
    {
        /// <summary>
        /// Reflected private map of every loaded ZDO by id; if the field is not found this is null
        /// and Scan does nothing.
        /// </summary>
        private static readonly FieldInfo ObjectsField = AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        /// <summary>
        /// Prefab stable hash to prefab name, matching the hash a ZDO stores as its prefab; rebuilt
        /// by PieceNames whenever the ZNetScene instance changes.
        /// </summary>
        private static readonly Dictionary<int, string> pieceNames = new Dictionary<int, string>();
        /// <summary>
        /// Hashes of pickable grown prefabs, the only entries Scan accepts with no creator.
        /// </summary>
        private static readonly HashSet<int> crops = new HashSet<int>();
        /// <summary>
        /// Shape JSON by prefab name, filled by TypeOf; a null value marks a prefab that could not
        /// be found. It is not cleared between worlds.
        /// </summary>
        private static readonly Dictionary<string, string> types = new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Reused by each scan to gather the keys seen in that pass, which are then passed to
        /// Sweep.
        /// </summary>
        private static readonly HashSet<PieceKey> present = new HashSet<PieceKey>();
        /// <summary>
        /// Held by Json and by each background write, so building the cached string and writing the
        /// file never run at once.
        /// </summary>
        private static readonly object cacheGate = new object();
        /// <summary>
        /// Both intervals are in the units of Tick's now argument; ScanEvery is also passed to
        /// Sweep.
        /// </summary>
        private const float ScanEvery = 3f;
        private const float SaveEvery = 30f;

        private static BuildingBook book;
        private static long worldUid;
        /// <summary>
        /// The ZDOMan that Destroyed is attached to, kept so it can be detached when the manager
        /// changes or the world is left.
        /// </summary>
        private static ZDOMan hooked;
        /// <summary>
        /// The ZNetScene that pieceNames and crops were built from.
        /// </summary>
        private static ZNetScene piecesOf;
        private static float nextScan, nextSave;
        private static bool unsaved;
        /// <summary>
        /// Set when the world's file exists but could not be read; it blocks every save for that
        /// world.
        /// </summary>
        private static bool unreadable;
        /// <summary>
        /// Tail of the chain of background saves; each new save is queued after it.
        /// </summary>
        private static Task saving = Task.CompletedTask;
        /// <summary>
        /// Written by Publish and read by Json; frozenTypes holds one shape string per entry of
        /// frozen.Prefabs, index for index.
        /// </summary>
        private static volatile FrozenBuildings frozen;
        private static volatile string[] frozenTypes;
        private static volatile string self;
        /// <summary>
        /// The last JSON built and the snapshot it was built from, compared by reference in Json.
        /// </summary>
        private static string cachedJson;
        private static FrozenBuildings cachedFor;
        private static BepInEx.Logging.ManualLogSource log;

        /// <summary>
        /// Null while no world's book is loaded.
        /// </summary>
        public static int? Version { get { return book == null ? null : book.Version; } }

        /// <summary>
        /// Called from the game loop with the current time. A missing game system means no world is
        /// loaded, so the book is saved and dropped. A changed book is republished at once but
        /// written at most once per SaveEvery; for example, changes at 10 and 12 after a save at 5
        /// are written together at 35.
        /// </summary>
        public static void Tick(float now, BepInEx.Logging.ManualLogSource logger)
        {
            log = logger;
            // The world object comes from a field on Capture read by reflection, and is read only
            // while a ZNet exists.
            World world = ZNet.instance
                ? (World)Capture.WorldField.GetValue(null) : null;
            ZDOMan zdos = ZDOMan.instance;
            if (world == null || zdos == null || !ZNetScene.instance || !ZoneSystem.instance)
            {
                Leave();
                return;
            }
            if (book == null || world.m_uid != worldUid)
            {
                // Join sets nextScan to zero, so the scan below runs in this same tick.
                Join(world.m_uid);
            }
            if (!ReferenceEquals(hooked, zdos))
            {
                // The handler is detached from the old manager first, so it is attached to only
                // one at a time.
                if (hooked != null) hooked.m_onZDODestroyed -= Destroyed;
                zdos.m_onZDODestroyed += Destroyed;
                hooked = zdos;
            }

            if (now >= nextScan)
            {
                nextScan = now + ScanEvery;
                Scan(zdos);
            }
            // Checked every tick whether or not a scan ran, so changes made by Destroyed between
            // scans are picked up here too.
            if (book.TakeChanged())
            {
                Publish();
                unsaved = true;
            }
            if (unsaved && now >= nextSave)
            {
                Save();
                nextSave = now + SaveEvery;
            }
        }

        /// <summary>
        /// Saves on the calling thread after any queued background saves, returning once the file
        /// is written or the write has failed.
        /// </summary>
        public static void Flush() { Save(true); }

        private static void Join(long uid)
        {
            // The previous book is saved and dropped first; the file text, or null when there is
            // no file, is then handed to BuildingBook.Load.
            Leave();
            worldUid = uid;
            string key = uid.ToString(CultureInfo.InvariantCulture);
            string stored = null;
            // A file that exists but cannot be read is never saved over, so its buildings are not
            // lost to a book that starts empty.
            unreadable = false;
            try { if (File.Exists(FileOf(key))) stored = File.ReadAllText(FileOf(key)); }
            catch (Exception e) { unreadable = true; log?.LogWarning("Could not read the saved buildings, so they are not saved over: " + e.Message); }
            book = BuildingBook.Load(stored, key);
            Publish();
            nextScan = 0f;
        }

        private static void Leave()
        {
            // Does nothing when no book is loaded. Otherwise a save is queued before the book is
            // dropped, and the snapshot is cleared so Json returns null.
            if (book == null) return;
            Save();
            if (hooked != null) hooked.m_onZDODestroyed -= Destroyed;
            hooked = null;
            book = null;
            frozen = null;
            frozenTypes = null;
        }

        private static string FileOf(string world)
        {
            // One file per world named by its uid, for example buildings-12345.json in a
            // LiveSeedMap folder under the BepInEx config path.
            return Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "LiveSeedMap"), "buildings-" + world + ".json");
        }

        /// <summary>Freeze the book and the prefab shapes for Json, which may be read from
        /// another thread.</summary>
        private static void Publish()
        {
            // The shape strings are built here, before the snapshot is published, since TypeOf
            // reads ZNetScene and the types cache.
            FrozenBuildings f = book.Freeze();
            string[] t = new string[f.Prefabs.Length];
            for (int i = 0; i < t.Length; i++) t[i] = TypeOf(f.Prefabs[i]);
            Player me = Player.m_localPlayer;
            // The local player's id as a string, or null when there is no local player.
            self = me ? me.GetPlayerID().ToString(CultureInfo.InvariantCulture) : null;
            frozenTypes = t;
            frozen = f;
        }

        private static void Save(bool wait = false)
        {
            // Nothing is saved when nothing changed since the last save, or while the world's file
            // is unreadable. unsaved is cleared before writing, so a failed write is only logged
            // and waits for the next change.
            if (book == null || !unsaved || unreadable) return;
            unsaved = false;
            FrozenBuildings copy = book.Freeze();
            if (wait)
            {
                // The queued saves finish first, so an older copy never lands after this one.
                saving.Wait();
                Write(copy);
                return;
            }
            // The file write runs on the thread pool so the game frame does not wait on disk; the
            // copy was frozen first, so later changes cannot reach it. Each save follows the one
            // before, so they land in order.
            saving = saving.ContinueWith(_ =>
            {
                lock (cacheGate) Write(copy);
            });
        }

        private static void Write(FrozenBuildings copy)
        {
            // The text goes to a .tmp file first and is then moved over the old file, so a failure
            // while writing the text leaves the previous file as it was. Errors are logged, not
            // thrown.
            try
            {
                string file = FileOf(copy.World);
                Directory.CreateDirectory(Path.GetDirectoryName(file));
                string tmp = file + ".tmp";
                File.WriteAllText(tmp, BuildingBook.ToFile(copy));
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
            }
            catch (Exception e) { log?.LogWarning("Could not save the buildings: " + e.Message); }
        }

        private static Dictionary<int, string> PieceNames()
        {
            // Rebuilt only when ZNetScene.instance changes. Every prefab with a Piece is named by
            // its stable hash; a piece that is also a Plant adds each pickable prefab it grows
            // into, which also go into crops.
            if (ReferenceEquals(piecesOf, ZNetScene.instance)) return pieceNames;
            pieceNames.Clear();
            crops.Clear();
            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (!prefab || !prefab.GetComponent<Piece>()) continue;
                pieceNames[prefab.name.GetStableHashCode()] = prefab.name;
                // A planted crop grows into prefabs that are not pieces; those that can be picked
                // are known too, and remembered as crops.
                Plant plant = prefab.GetComponent<Plant>();
                if (plant == null) continue;
                foreach (GameObject crop in plant.m_grownPrefabs)
                {
                    if (!crop || !crop.GetComponent<Pickable>()) continue;
                    int hash = crop.name.GetStableHashCode();
                    pieceNames[hash] = crop.name;
                    crops.Add(hash);
                }
            }
            piecesOf = ZNetScene.instance;
            return pieceNames;
        }

        static void Scan(ZDOMan zdos)
        {
            // Every loaded ZDO whose prefab is known and that has a creator, or is a crop, is
            // recorded through book.Observe; the book is then asked to Sweep with the keys seen in
            // this pass.
            Dictionary<ZDOID, ZDO> all = ObjectsField?.GetValue(zdos) as Dictionary<ZDOID, ZDO>;
            if (all == null) return;
            Dictionary<int, string> wanted = PieceNames();
            present.Clear();
            foreach (ZDO zdo in all.Values)
            {
                if (zdo == null || !wanted.TryGetValue(zdo.GetPrefab(), out string name)) continue;
                // Only what a player built, and crops, which carry no creator.
                long by = zdo.GetLong(ZDOVars.s_creator, 0L);
                if (by == 0L && !crops.Contains(zdo.GetPrefab())) continue;
                Vector3 p = zdo.GetPosition();
                Quaternion q = zdo.GetRotation();
                PieceKey key = book.Observe(name, p.x, p.y, p.z, q.x, q.y, q.z, q.w, by);
                present.Add(key);
            }

            Player player = Player.m_localPlayer;
            // The range test for Sweep: an x, z point is near when it lies within 90% of the reach
            // around the local player, compared squared. With reach 100 a point 60 across and 80
            // along is out, as 10000 exceeds 8100. With no local player every point is out.
            float reach = Capture.Reach(ZNet.instance.GetSyncedSimulationDistance(), ZoneSystem.instance.m_zoneSize) * 0.9f;
            Vector3 here = player ? player.transform.position : Vector3.zero;
            book.Sweep(present, (x, z) =>
            {
                if (!player) return false;
                float dx = x - here.x, dz = z - here.z;
                return dx * dx + dz * dz <= reach * reach;
            }, ScanEvery, ZNet.instance.IsServer());
        }

        private static void Destroyed(ZDO zdo)
        {
            // Runs from ZDOMan's destroy event. No creator check is made here, so any known prefab
            // is removed by its name and position. Errors are logged so they do not reach the code
            // raising the event.
            try
            {
                if (book == null || zdo == null || !PieceNames().TryGetValue(zdo.GetPrefab(), out string name)) return;
                Vector3 p = zdo.GetPosition();
                book.Remove(name, p.x, p.y, p.z);
            }
            catch (Exception e) { log?.LogError(e); }
        }

        public static string Json()
        {
            // Returns null until a book is published. Otherwise it writes a format number, the
            // world, the book's version, the own id, creator ids, one shape per prefab index and
            // the rows. Creator ids go out as decimal strings, which keep all 64 bits for a reader
            // whose numbers are doubles.
            FrozenBuildings f = frozen;
            string[] types = frozenTypes;
            if (f == null || types == null) return null;
            // The gate also serialises the background save, so building the JSON never overlaps a
            // file write; a cached string is handed back while the frozen record is the same one, so
            // another world's book never gets it.
            Monitor.Enter(cacheGate);
            // This early return releases the lock itself, as it comes before the try whose finally
            // would do so.
            if (cachedJson != null && cachedFor == f) { Monitor.Exit(cacheGate); return cachedJson; }
            try
            {
                StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
                using (JsonTextWriter w = new JsonTextWriter(text))
                {
                    w.WriteStartObject();
                    w.WritePropertyName("v"); w.WriteValue(1);
                    w.WritePropertyName("world"); w.WriteValue(f.World);
                    w.WritePropertyName("version"); w.WriteValue(f.Version);
                    w.WritePropertyName("self"); if (self == null) w.WriteNull(); else w.WriteValue(self);
                    w.WritePropertyName("creators"); w.WriteStartArray();
                    foreach (long c in f.Creators) w.WriteValue(c.ToString(CultureInfo.InvariantCulture));
                    w.WriteEndArray();
                    w.WritePropertyName("prefabs"); w.WriteStartArray();
                    for (int i = 0; i < f.Prefabs.Length; i++)
                    {
                        // A prefab with no shape, or beyond the types array, goes out as an object
                        // holding only its id.
                        if (i < types.Length && types[i] != null) w.WriteRawValue(types[i]);
                        else { w.WriteStartObject(); w.WritePropertyName("id"); w.WriteValue(f.Prefabs[i]); w.WriteEndObject(); }
                    }
                    w.WriteEndArray();
                    w.WritePropertyName("pieces");
                    BuildingBook.WritePieces(w, f.Rows);
                    w.WriteEndObject();
                }
                cachedJson = text.ToString();
                cachedFor = f;
                return cachedJson;
            }
            finally { Monitor.Exit(cacheGate); }
        }

        static string TypeOf(string name)
        {
            // Looks up or builds the shape JSON for a prefab name in the types cache; called from
            // Publish.
            if (types.TryGetValue(name, out string built)) return built;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(name) : null;
            string described = null;
            if (prefab)
            {
                try { described = Describe(name, prefab); }
                catch (Exception e) { log?.LogWarning("Could not read the shape of " + name + ": " + e.Message); }
            }
            // A prefab that cannot be read goes out without a shape; a failed read is tried again.
            if (described != null || !prefab) types[name] = described;
            return described;
        }

        static string Describe(string name, GameObject prefab)
        {
            // Builds one prefab's shape: id, localised name (the id when there is no Piece or
            // Localization), group, WearNTear material or null, the optional base area, and boxes.
            // Each box is 24 numbers, x, y, z for corners 0 to 7. Bits 1, 2 and 4 of the corner
            // index pick the plus side of x, y and z, so corner 5 is (+x, -y, +z). A sloped mesh
            // box adds two more numbers.
            Piece piece = prefab.GetComponent<Piece>();
            WearNTear damage = prefab.GetComponent<WearNTear>();
            StringWriter text = new StringWriter(CultureInfo.InvariantCulture);
            using (JsonTextWriter w = new JsonTextWriter(text))
            {
                w.WriteStartObject();
                w.WritePropertyName("id"); w.WriteValue(name);
                w.WritePropertyName("name");
                w.WriteValue(piece && Localization.instance != null ? Localization.instance.Localize(piece.m_name) : name);
                string group = GroupOf(name, prefab, piece);
                w.WritePropertyName("group"); w.WriteValue(group);
                w.WritePropertyName("material");
                if (damage) w.WriteValue(damage.m_materialType.ToString());
                else w.WriteNull();
                if (BaseArea(prefab, out Vector3 baseArea))
                {
                    w.WritePropertyName("base"); w.WriteStartArray();
                    w.WriteValue(Math.Round(baseArea.x, 2));
                    w.WriteValue(Math.Round(baseArea.y, 2));
                    w.WriteValue(Math.Round(baseArea.z, 2));
                    w.WriteEndArray();
                }
                w.WritePropertyName("boxes"); w.WriteStartArray();
                // Each box goes out as its eight corners in the prefab's root space.
                Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
                int kept = 0;
                // Zero when the prefab has no mesh renderers, which turns the filter below off;
                // with seen 4, a collider spanning 6.5 is dropped, as it passes 4 + 2.
                float seen = SeenExtent(prefab, toRoot);
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (!collider) continue;
                    // Triggers are kept for plants only.
                    if (collider.isTrigger && group != "plant") continue;
                    if (!BoundsOf(collider, out Bounds bounds)) continue;
                    // m takes collider-local points into prefab root space.
                    Matrix4x4 m = toRoot * collider.transform.localToWorldMatrix;
                    // A collider reaching well past what can be seen of the prefab is left out.
                    if (seen > 0f && GroundExtent(bounds, m) > seen + 2f) continue;
                    kept++;
                    w.WriteStartArray();
                    for (int corner = 0; corner < 8; corner++)
                    {
                        Vector3 local = bounds.center + Vector3.Scale(bounds.extents,
                            new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                        Vector3 p = m.MultiplyPoint3x4(local);
                        w.WriteValue(Math.Round(p.x, 3)); w.WriteValue(Math.Round(p.y, 3)); w.WriteValue(Math.Round(p.z, 3));
                    }
                    // A sloped mesh collider adds its rise along x and z.
                    if (collider is MeshCollider mesh && SlopeOf(mesh.sharedMesh, m, out Vector2 rise))
                    {
                        w.WriteValue(Math.Round(rise.x, 3));
                        w.WriteValue(Math.Round(rise.y, 3));
                    }
                    w.WriteEndArray();
                }
                // A plant left with no box gets a half-metre box over its foot.
                if (kept == 0 && group == "plant")
                {
                    w.WriteStartArray();
                    for (int corner = 0; corner < 8; corner++)
                    {
                        // Same corner order as above: x and z at plus or minus 0.25, y from 0 to
                        // 0.5.
                        w.WriteValue((corner & 1) == 0 ? -0.25 : 0.25);
                        w.WriteValue((corner & 2) == 0 ? 0.0 : 0.5);
                        w.WriteValue((corner & 4) == 0 ? -0.25 : 0.25);
                    }
                    w.WriteEndArray();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return text.ToString();
        }

        /// <summary>The slope of a plane fitted to the top of a readable mesh; false where the mesh
        /// cannot be read, the fit fails, or it is about level.</summary>
        private static bool SlopeOf(Mesh mesh, Matrix4x4 m, out Vector2 rise)
        {
            // Vertices are taken into root space and spread over an 8 by 8 grid on their x-z
            // bounds, each cell keeping its highest vertex. A plane y = a x + b z + c is fitted
            // over the centres of filled cells, and rise is (a, b), the height gained per unit
            // along x and along z.
            rise = default(Vector2);
            if (!mesh || !mesh.isReadable) return false;
            Vector3[] local = mesh.vertices;
            if (local.Length < 4) return false;
            Vector3[] world = new Vector3[local.Length];
            float minX = float.MaxValue, minZ = float.MaxValue, maxX = float.MinValue, maxZ = float.MinValue;
            for (int i = 0; i < local.Length; i++)
            {
                Vector3 w = world[i] = m.MultiplyPoint3x4(local[i]);
                minX = Mathf.Min(minX, w.x); maxX = Mathf.Max(maxX, w.x);
                minZ = Mathf.Min(minZ, w.z); maxZ = Mathf.Max(maxZ, w.z);
            }
            float[] h = new float[64];
            for (int i = 0; i < h.Length; i++) h[i] = float.NaN;
            // Each cell is an eighth of the span, and at least 0.001 / 8, so a mesh with no width
            // on an axis does not divide by zero.
            float cellX = Mathf.Max(0.001f, maxX - minX) / 8, cellZ = Mathf.Max(0.001f, maxZ - minZ) / 8;
            // The top of the mesh only.
            foreach (Vector3 w in world)
            {
                // The cell index is column + 8 × row; Min keeps vertices on the max edge in the
                // last column or row, as x = maxX gives 8, held at 7.
                int i = Mathf.Min(7, (int)((w.x - minX) / cellX)) + 8 * Mathf.Min(7, (int)((w.z - minZ) / cellZ));
                if (float.IsNaN(h[i]) || w.y > h[i]) h[i] = w.y;
            }
            // Least squares over the cells it has.
            double n = 0, sx = 0, sz = 0, sy = 0, sxx = 0, szz = 0, sxz = 0, sxy = 0, szy = 0;
            for (int i = 0; i < h.Length; i++)
            {
                if (float.IsNaN(h[i])) continue;
                double x = minX + (i % 8 + 0.5) * cellX, z = minZ + (i / 8 + 0.5) * cellZ, y = h[i];
                n++; sx += x; sz += z; sy += y;
                sxx += x * x; szz += z * z; sxz += x * z; sxy += x * y; szy += z * y;
            }
            if (n < 4) return false;
            // The sums are centred about their means, giving the 2 by 2 normal equations for a and
            // b, solved by Cramer's rule below. A near-zero determinant, as when all filled cells
            // lie on one line, gives up.
            double dxx = sxx - sx * sx / n, dzz = szz - sz * sz / n, dxz = sxz - sx * sz / n;
            double dxy = sxy - sx * sy / n, dzy = szy - sz * sy / n;
            double det = dxx * dzz - dxz * dxz;
            if (Math.Abs(det) < 1e-9) return false;
            double a = (dxy * dzz - dzy * dxz) / det;
            double b = (dzy * dxx - dxy * dxz) / det;
            // A slope under 0.2 is taken as level.
            if (a * a + b * b < 0.04) return false;
            rise = new Vector2((float)a, (float)b);
            return true;
        }

        /// <summary>The largest PlayerBase area on the prefab: the x and z of its centre in root
        /// space, and its radius.</summary>
        private static bool BaseArea(GameObject prefab, out Vector3 area)
        {
            // Every EffectArea flagged PlayerBase, inactive children included, and every collider
            // on it are checked, keeping the largest radius. A sphere's radius is scaled by the
            // largest axis of the area's world scale; other shapes take the larger of their x and
            // z half extents, scaled on those axes. A sphere of radius 5 under scale (2, 1, 2)
            // gives 10.
            area = default(Vector3);
            Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
            foreach (EffectArea effect in prefab.GetComponentsInChildren<EffectArea>(true))
            {
                if (!effect || (effect.m_type & EffectArea.Type.PlayerBase) == 0) continue;
                foreach (Collider collider in effect.GetComponents<Collider>())
                {
                    if (!collider || !BoundsOf(collider, out Bounds b)) continue;
                    // Primitives carry their radius in local units, so it is scaled by the area's transform.
                    Vector3 s = effect.transform.lossyScale;
                    float radius = collider is SphereCollider sphere
                        ? sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z))
                        : Mathf.Max(b.extents.x * Mathf.Abs(s.x), b.extents.z * Mathf.Abs(s.z));
                    if (radius <= area.z) continue;
                    // The centre goes to world space through the area's transform, then into root
                    // space.
                    Vector3 at = toRoot.MultiplyPoint3x4(effect.transform.TransformPoint(b.center));
                    area = new Vector3(at.x, at.z, radius);
                }
                // area carries over from earlier areas, so this warns only while no area so far
                // has given a radius.
                if (area.z <= 0f) log?.LogWarning(prefab.name + ": its PlayerBase area has no collider the map can read (" + string.Join(", ", effect.GetComponents<Component>().Select(c => c ? c.GetType().Name : "null")) + ")");
            }
            return area.z > 0f;
        }

        /// <summary>The widest footprint of the prefab's meshes over the ground.</summary>
        private static float SeenExtent(GameObject prefab, Matrix4x4 toRoot)
        {
            // renderer.bounds is already in world space, so only toRoot is applied. Only mesh and
            // skinned mesh renderers count; with none the result is zero.
            float half = 0f;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is MeshRenderer) && !(renderer is SkinnedMeshRenderer)) continue;
                Bounds b = renderer.bounds;
                half = Mathf.Max(half, GroundExtent(new Bounds(b.center, b.size), toRoot));
            }
            return half;
        }

        /// <summary>How far the box reaches over the ground.</summary>
        static float GroundExtent(Bounds bounds, Matrix4x4 m)
        {
            // All eight corners are transformed, and the larger of the x span and the z span is
            // returned, the full width; a box with extents (1, 0.5, 2) under identity spans 2 and
            // 4, giving 4.
            float minX = float.MaxValue, maxX = float.MinValue, minZ = float.MaxValue, maxZ = float.MinValue;
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 p = m.MultiplyPoint3x4(bounds.center + Vector3.Scale(bounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                minX = Mathf.Min(minX, p.x); maxX = Mathf.Max(maxX, p.x);
                minZ = Mathf.Min(minZ, p.z); maxZ = Mathf.Max(maxZ, p.z);
            }
            return Mathf.Max(maxX - minX, maxZ - minZ);
        }

        static bool BoundsOf(Collider collider, out Bounds bounds)
        {
            // Bounds in the collider's own local space. A sphere becomes a cube of its diameter. A
            // capsule is its diameter across and the longer of height and diameter along its axis,
            // so radius 0.5, height 3, direction 1 gives (1, 3, 1). A mesh collider without a
            // mesh, or any other collider type, gives false.
            switch (collider)
            {
                case BoxCollider box: bounds = new Bounds(box.center, box.size); return true;
                case MeshCollider mesh:
                    if (mesh.sharedMesh) { bounds = mesh.sharedMesh.bounds; return true; }
                    break;
                case SphereCollider sphere:
                    bounds = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f); return true;
                case CapsuleCollider capsule:
                    Vector3 size = Vector3.one * capsule.radius * 2f;
                    size[Mathf.Clamp(capsule.direction, 0, 2)] = Mathf.Max(capsule.height, capsule.radius * 2f);
                    bounds = new Bounds(capsule.center, size); return true;
            }
            bounds = default(Bounds);
            return false;
        }

        /// <summary>What the prefab is, by what it carries.</summary>
        static string GroupOf(string name, GameObject prefab, Piece piece)
        {
            // Checks run in order and the first match wins, so a prefab with both a Container and
            // a Door is a chest. Names are matched lower-cased. Remaining pieces go by comfort and
            // category; anything else is a structure with WearNTear and furniture without.
            string lower = name.ToLowerInvariant();
            if (prefab.GetComponent<TeleportWorld>()) return "portal";
            if (prefab.GetComponent<Ship>()) return "ship";
            if (prefab.GetComponent<PrivateArea>()) return "ward";
            if (prefab.GetComponent<CraftingStation>() || prefab.GetComponent<StationExtension>()) return "station";
            if (prefab.GetComponent<Smelter>() || prefab.GetComponent<Fermenter>() || prefab.GetComponent<CookingStation>() || prefab.GetComponent<Beehive>()) return "production";
            if (prefab.GetComponent<Bed>()) return "bed";
            if (prefab.GetComponent<Container>()) return "chest";
            // A Pickable is a plant only where it is not a piece.
            if (prefab.GetComponent<Plant>() || (!piece && prefab.GetComponent<Pickable>())) return "plant";
            if (prefab.GetComponent<Door>()) return "door";
            if (prefab.GetComponent<Fireplace>()) return lower.Contains("torch") || lower.Contains("sconce") || lower.Contains("brazier") || lower.Contains("lantern") || lower.Contains("candle") ? "light" : "fire";
            if (lower.Contains("roof")) return "roof";
            if (lower.Contains("stake") || lower.Contains("sharp") || lower.Contains("palisade") || lower.Contains("spike")) return "defense";
            if (piece)
            {
                Piece.PieceCategory category = piece.m_category;
                if (piece.m_comfort > 0 || category == Piece.PieceCategory.Furniture || (category == Piece.PieceCategory.Misc && !prefab.GetComponent<WearNTear>())) return "furniture";
                if (category == Piece.PieceCategory.Crafting) return "production";
            }
            return prefab.GetComponent<WearNTear>() ? "structure" : "furniture";
        }
    }
}
