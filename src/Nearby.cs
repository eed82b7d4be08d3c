using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;

namespace LiveSeedMap
{
    /// <summary>
    /// What the player can see from where they are standing: the loaded instances
    /// within range that are trees, rocks, pickables or breakable objects.
    /// Read on the game thread; the web thread asks for it through a queue.
    /// </summary>
    public static class Nearby
    {
        /// <summary>
        /// The largest radius served.
        /// </summary>
        public const float MaxRange = 400f;

        /// <summary>
        /// Harmony's AccessTools.Field gives null if the field is not found; Read then returns
        /// null.
        /// </summary>
        static readonly FieldInfo InstancesField = AccessTools.Field(typeof(ZNetScene), "m_instances");

        /// <summary>
        /// Find the loaded instances in range and render them as the body served from
        /// `/v1/nearby`. Null while no character stands in a world.
        /// </summary>
        public static string Read(float range)
        {
            var player = Player.m_localPlayer;
            var scene = ZNetScene.instance;
            // Unity's bool conversion also treats destroyed objects as absent.
            if (!player || !scene) return null;
            var instances = InstancesField?.GetValue(scene) as Dictionary<ZDO, ZNetView>;
            if (instances == null) return null;

            // Default to how far the server sends objects to this client; an explicit
            // range wins, up to MaxRange.
            float reach = ZNet.instance && ZoneSystem.instance
                ? Capture.Reach(ZNet.instance.GetSyncedSimulationDistance(), ZoneSystem.instance.m_zoneSize)
                : MaxRange;
            // With no range the default reach is used. Both cases are capped: range=1000 gives
            // 400, and a reach of 640 with no range also gives 400.
            float radius = Mathf.Min(float.IsInfinity(range) ? reach : range, MaxRange);

            // Every object is measured from the character's own position.
            Vector3 anchor = player.transform.position;

            var objects = new List<(string prefab, string kind, Vector3 position)>();
            foreach (var pair in instances)
            {
                var view = pair.Value;
                // Skips views that are destroyed but still in the dictionary, and entries without
                // a ZDO.
                if (!view || pair.Key == null) continue;
                var position = pair.Key.GetPosition();
                float dx = position.x - anchor.x, dz = position.z - anchor.z;
                // Horizontal distance only, compared squared. With radius 400, an object at dx
                // 300, dz 300 gives 180000 > 160000 and is left out.
                if (dx * dx + dz * dz > radius * radius) continue;

                var kind = KindOf(view.gameObject);
                var prefab = scene.GetPrefab(pair.Key.GetPrefab());
                // The name comes from the scene's prefab for the ZDO's hash, or from the
                // instance's own name when no prefab is found.
                if (kind != null)
                    objects.Add((prefab ? prefab.name : Utils.GetPrefabName(view.gameObject),
                        kind, position));
            }

            var sw = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sw))
            {
                w.WriteStartObject();
                // Version of this body's layout.
                w.WritePropertyName("v"); w.WriteValue(1);
                w.WritePropertyName("x"); w.WriteValue(Math.Round(anchor.x, 1));
                w.WritePropertyName("z"); w.WriteValue(Math.Round(anchor.z, 1));
                w.WritePropertyName("radius"); w.WriteValue(Math.Round(radius, 1));
                w.WritePropertyName("objects"); w.WriteStartArray();
                // Sorted by prefab name with an ordinal comparison so the output order is stable;
                // OrderBy keeps dictionary order among equal names.
                foreach (var o in objects.OrderBy(o => o.prefab, StringComparer.Ordinal))
                {
                    w.WriteStartObject();
                    w.WritePropertyName("prefab"); w.WriteValue(o.prefab);
                    w.WritePropertyName("kind"); w.WriteValue(o.kind);
                    w.WritePropertyName("x"); w.WriteValue(Math.Round(o.position.x, 2));
                    w.WritePropertyName("y"); w.WriteValue(Math.Round(o.position.y, 2));
                    w.WritePropertyName("z"); w.WriteValue(Math.Round(o.position.z, 2));
                    w.WriteEndObject();
                }
                w.WriteEndArray();
                w.WriteEndObject();
            }
            return sw.ToString();
        }

        /// <summary>
        /// The kind of a loaded object, decided by the game's own components;
        /// null for anything that is not a pickable, tree, rock or breakable object.
        /// </summary>
        static string KindOf(GameObject go)
        {
            // The first match wins, so an object with both Pickable and Destructible is reported
            // as "pickable".
            if (go.GetComponent<Pickable>() || go.GetComponent<PickableItem>()) return "pickable";
            if (go.GetComponent<TreeBase>()) return "tree";
            if (go.GetComponent<MineRock>() || go.GetComponent<MineRock5>()) return "rock";
            if (go.GetComponent<Destructible>()) return "destructible";
            return null;
        }
    }
}
