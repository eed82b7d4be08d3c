/*
 * Turns the mod's data into JSON strings for the streamer: full snapshots, focus changes, the
 * explored fog planes and errors. Each method writes by hand through a JsonTextWriter over a
 * StringWriter set to the invariant culture, so numbers never pick up a locale's decimal comma.
 * Write walks a Snapshot section by section and writes JSON null for each absent object, so every
 * key is always present. It also drops creatures outside the given range of the local player.
 * Snapshot, focus and explored messages carry the Protocol number as "v"; error messages do not.
 * Most floats pass through Number and Round and come out with one decimal.
 */
using System;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using UnityEngine;

namespace LiveSeedMap
{
    /// <summary>
    /// The messages sent to the streamer, written with Json.NET.
    /// </summary>
    public static class Json
    {
        /// <summary>
        /// Written as "v" into the snapshot, focus and explored messages, so all three share one
        /// layout number.
        /// </summary>
        public const int Protocol = 1;

        /// <summary>
        /// range is a horizontal radius in metres around Self and is only used to filter creatures.
        /// Players, pins and icons are written whole.
        /// </summary>
        public static string Write(Snapshot s, float range)
        {
            // The invariant culture keeps the output the same on any system locale.
            var sb = new StringWriter(CultureInfo.InvariantCulture);
            // Leaving the using block also closes the StringWriter. StringWriter.ToString still
            // returns the text after that, so sb is read only after the block ends.
            using (var w = new JsonTextWriter(sb))
            {
                w.WriteStartObject();

                w.WritePropertyName("v");
                w.WriteValue(Protocol);
                Field(w, "mod", Plugin.Version);

                w.WritePropertyName("world");
                if (s.World == null)
                {
                    w.WriteNull();
                }
                else
                {
                    w.WriteStartObject();
                    Field(w, "name", s.World.Name);
                    Field(w, "seed", s.World.Seed);
                    w.WritePropertyName("hash");
                    w.WriteValue(s.World.Hash);
                    // The uid goes out as an invariant string, while hash and gen stay JSON
                    // numbers.
                    Field(w, "uid", s.World.Uid.ToString(CultureInfo.InvariantCulture));
                    w.WritePropertyName("gen");
                    w.WriteValue(s.World.Generation);
                    w.WriteEndObject();
                }

                w.WritePropertyName("reach");
                // Rounded to one decimal, so a reach of 123.456 is written as 123.5.
                w.WriteValue(Round(s.Reach));

                w.WritePropertyName("self");
                // Self is null until a local player exists. In that case the creature loop below
                // writes an empty array, because its filter needs Self.
                if (s.Self == null)
                {
                    w.WriteNull();
                }
                else
                {
                    w.WriteStartObject();
                    Field(w, "name", s.Self.Name);
                    Number(w, "x", s.Self.X);
                    Number(w, "y", s.Self.Y);
                    Number(w, "z", s.Self.Z);
                    Number(w, "heading", s.Self.Heading);
                    w.WritePropertyName("dead");
                    w.WriteValue(s.Self.Dead);
                    w.WriteEndObject();
                }

                w.WritePropertyName("players");
                w.WriteStartArray();
                foreach (var other in s.Players)
                {
                    w.WriteStartObject();
                    Field(w, "name", other.Name);
                    Number(w, "x", other.X);
                    Number(w, "z", other.Z);
                    w.WriteEndObject();
                }
                w.WriteEndArray();

                w.WritePropertyName("creatures");
                w.WriteStartArray();
                foreach (var creature in s.Creatures)
                {
                    // Only creatures within range of you are sent.
                    if (s.Self == null || !Within(creature.X - s.Self.X, creature.Z - s.Self.Z, range))
                    {
                        continue;
                    }
                    w.WriteStartObject();
                    Field(w, "prefab", creature.Prefab);
                    Field(w, "name", creature.Name);
                    w.WritePropertyName("level");
                    w.WriteValue(creature.Level);
                    Number(w, "hp", creature.Health);
                    Number(w, "max", creature.MaxHealth);
                    Number(w, "x", creature.X);
                    Number(w, "z", creature.Z);
                    w.WritePropertyName("tamed");
                    w.WriteValue(creature.Tamed);
                    w.WritePropertyName("boss");
                    w.WriteValue(creature.Boss);
                    w.WritePropertyName("hostile");
                    w.WriteValue(creature.Hostile);
                    w.WriteEndObject();
                }
                w.WriteEndArray();

                w.WritePropertyName("pins");
                w.WriteStartArray();
                // Pins arrive already filtered to saved pins by Capture, and all of them are
                // written here. The type is the pin enum's integer value.
                foreach (var pin in s.Pins)
                {
                    w.WriteStartObject();
                    w.WritePropertyName("type");
                    w.WriteValue(pin.Type);
                    Field(w, "name", pin.Name);
                    Number(w, "x", pin.X);
                    Number(w, "z", pin.Z);
                    w.WritePropertyName("checked");
                    w.WriteValue(pin.Checked);
                    w.WritePropertyName("shared");
                    w.WriteValue(pin.Shared);
                    w.WriteEndObject();
                }
                w.WriteEndArray();

                w.WritePropertyName("pinWrites");
                w.WriteValue(s.PinWrites);

                w.WritePropertyName("focusKey");
                // The key is written as either a string or an explicit null, so readers always
                // find the property.
                if (s.FocusKey == null) w.WriteNull(); else w.WriteValue(s.FocusKey);

                w.WritePropertyName("ship");
                if (s.Ship == null)
                {
                    w.WriteNull();
                }
                else
                {
                    w.WriteStartObject();
                    Field(w, "prefab", s.Ship.Prefab);
                    Field(w, "name", s.Ship.Name);
                    Number(w, "x", s.Ship.X);
                    Number(w, "z", s.Ship.Z);
                    Number(w, "heading", s.Ship.Heading);
                    Number(w, "speed", s.Ship.Speed);
                    Field(w, "sail", s.Ship.Sail);
                    w.WriteEndObject();
                }

                w.WritePropertyName("wind");
                if (s.Wind == null)
                {
                    w.WriteNull();
                }
                else
                {
                    w.WriteStartObject();
                    Number(w, "angle", s.Wind.Angle);
                    w.WritePropertyName("intensity");
                    // Intensity lies between 0 and 1 after Capture's clamp, so it gets two
                    // decimals instead of one. For example, 0.456 is written as 0.46.
                    w.WriteValue(Math.Round(s.Wind.Intensity, 2));
                    w.WriteEndObject();
                }

                w.WritePropertyName("exploredVersion");
                // The three version numbers are written as null while unknown, for example before
                // a minimap exists. Readers can then tell "no data" apart from a version of zero.
                if (s.ExploredVersion.HasValue) w.WriteValue(s.ExploredVersion.Value); else w.WriteNull();

                w.WritePropertyName("portalsVersion");
                if (s.PortalsVersion.HasValue) w.WriteValue(s.PortalsVersion.Value); else w.WriteNull();

                w.WritePropertyName("buildingsVersion");
                if (s.BuildingsVersion.HasValue) w.WriteValue(s.BuildingsVersion.Value); else w.WriteNull();

                w.WritePropertyName("tracking");
                w.WriteValue(s.Tracking);

                w.WritePropertyName("track");
                if (s.Track == null)
                {
                    w.WriteNull();
                }
                else
                {
                    w.WriteStartObject();
                    Number(w, "x", s.Track.X);
                    Number(w, "z", s.Track.Z);
                    Field(w, "label", s.Track.Label);
                    // This value is rounded to one decimal like the coordinates, so 12.34 is
                    // written as 12.3.
                    Number(w, "clearWithin", s.Track.ClearWithin);
                    w.WriteEndObject();
                }

                w.WritePropertyName("icons");
                w.WriteStartArray();
                foreach (var icon in s.Icons)
                {
                    w.WriteStartObject();
                    Field(w, "prefab", icon.Prefab);
                    Number(w, "x", icon.X);
                    Number(w, "z", icon.Z);
                    w.WriteEndObject();
                }
                w.WriteEndArray();

                w.WriteEndObject();
            }
            return sb.ToString();
        }

        /// <summary>
        /// target is read directly, so the caller must pass a non-null target. A null target throws
        /// instead of producing a message.
        /// </summary>
        public static string Focus(FocusTarget target)
        {
            var sb = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sb))
            {
                w.WriteStartObject();
                w.WritePropertyName("v");
                w.WriteValue(Protocol);
                Field(w, "type", "focus");
                Field(w, "kind", target.Kind);
                Field(w, "prefab", target.Prefab);
                w.WriteEndObject();
            }
            return sb.ToString();
        }

        /// <summary>
        /// The two planes are byte arrays packed by BitArray.CopyTo. Bit i lands in byte i / 8 at
        /// bit position i % 8, low bit first, and each array is then sent as base64. Version is 0
        /// when Explored.Read found no hash.
        /// </summary>
        public static string Explored(ExploredPlanes planes)
        {
            var sb = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sb))
            {
                w.WriteStartObject();
                w.WritePropertyName("v");
                w.WriteValue(Protocol);
                w.WritePropertyName("size");
                w.WriteValue(planes.Size);
                w.WritePropertyName("version");
                w.WriteValue(planes.Version);
                Field(w, "explored", Convert.ToBase64String(planes.Explored));
                Field(w, "others", Convert.ToBase64String(planes.Others));
                w.WriteEndObject();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Unlike the other messages, this one has no "v" field. It has only the error code and the
        /// text.
        /// </summary>
        public static string Error(string code, string message)
        {
            var sb = new StringWriter(CultureInfo.InvariantCulture);
            using (var w = new JsonTextWriter(sb))
            {
                w.WriteStartObject();
                Field(w, "error", code);
                Field(w, "message", message);
                w.WriteEndObject();
            }
            return sb.ToString();
        }

        /// <summary>
        /// A readable label for the shortcut, modifiers first, or null when
        /// nothing is bound.
        /// </summary>
        public static string KeyLabel(BepInEx.Configuration.KeyboardShortcut shortcut)
        {
            // An unbound shortcut gives null, and no label is built from its modifiers.
            if (shortcut.MainKey == KeyCode.None)
            {
                return null;
            }
            var parts = new System.Collections.Generic.List<string>();
            foreach (var modifier in shortcut.Modifiers)
            {
                // Empty modifiers and a modifier equal to the main key are skipped, so the main
                // key appears only once, at the end. For example, modifiers LeftControl and F8
                // with main key F8 give "LeftControl + F8".
                if (modifier != KeyCode.None && modifier != shortcut.MainKey)
                {
                    parts.Add(modifier.ToString());
                }
            }
            parts.Add(shortcut.MainKey.ToString());
            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Comparing squared lengths avoids a square root, and the edge counts as inside. With
        /// range 40, a creature at dx 30 and dz 30 gives 1800 &gt; 1600, so it is dropped. At dx 24
        /// and dz 32 it gives exactly 1600, so it is kept.
        /// </summary>
        private static bool Within(float dx, float dz, float range)
        {
            return dx * dx + dz * dz <= range * range;
        }

        /// <summary>
        /// Math.Round uses round-half-to-even by default. A float of 0.25, which is exact in
        /// binary, therefore becomes 0.2 rather than 0.3.
        /// </summary>
        private static double Round(float value)
        {
            return Math.Round(value, 1);
        }

        private static void Field(JsonTextWriter w, string name, string value)
        {
            w.WritePropertyName(name);
            w.WriteValue(value);
        }

        /// <summary>
        /// Every float written through this helper goes out as a double rounded to one decimal.
        /// </summary>
        private static void Number(JsonTextWriter w, string name, float value)
        {
            w.WritePropertyName(name);
            w.WriteValue(Round(value));
        }
    }
}
