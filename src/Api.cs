using System;
using System.Globalization;
using System.Linq;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace LiveSeedMap
{
    /// <summary>
    /// One marker request handed to the game thread, which writes the answer into it and then sets
    /// <see cref="Done"/>.
    /// </summary>
    public sealed class TrackCommand
    {
        public TrackArgs Target;
        /// <summary>
        /// Volatile because it is written and read from different threads without a lock.
        /// </summary>
        public volatile bool Abandoned;
        /// <summary>
        /// Stays 500 with an empty response unless the game thread fills in an answer.
        /// </summary>
        public int Status = 500;
        public string Response = "";
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
    }

    /// <summary>
    /// A validated request to place a named world marker.
    /// </summary>
    public sealed class TrackArgs
    {
        public const int MaxLabel = 64;
        public const float MaxClearWithin = 1000f;
        public float X, Z;
        public string Label;
        public float? ClearWithin;

        /// <summary>
        /// Parses and validates a request body.  <see langword="null"/> (with <paramref name="problem"/> set)
        /// on anything invalid.
        /// </summary>
        public static TrackArgs Parse(string body, out string problem)
        {
            problem = null;
            JObject o;
            try { o = JObject.Parse(body ?? ""); }
            catch (Exception) { problem = Json.Error("bad-request", "The body is not a JSON object."); return null; }

            if (!Coordinate(o["x"], PinArgs.MaxCoordinate, out float x)
                || !Coordinate(o["z"], PinArgs.MaxCoordinate, out float z))
            {
                problem = Json.Error("bad-request", $"\"x\" and \"z\" must be numbers within {PinArgs.MaxCoordinate} m of the world centre.");
                return null;
            }

            string label = "";
            JToken rawLabel = o["label"];
            // A missing or JSON null label leaves the empty string; any other non-string type is
            // rejected.
            if (rawLabel != null && rawLabel.Type != JTokenType.Null)
            {
                if (rawLabel.Type != JTokenType.String) { problem = Json.Error("bad-request", "\"label\" must be a string."); return null; }
                // Cleaning comes before the length check, so stripped control characters and
                // trimmed spaces do not count towards the 64-character limit.
                label = Clean(rawLabel.Value<string>());
                if (label.Length > MaxLabel) { problem = Json.Error("bad-request", $"\"label\" is longer than {MaxLabel} characters."); return null; }
            }

            float? clear = null;
            JToken rawClear = o["clearWithin"];
            if (rawClear != null && rawClear.Type != JTokenType.Null)
            {
                // Coordinate already allows -1000 to 1000, so the extra negative check limits the
                // radius to 0 through 1000 m.
                if (!Coordinate(rawClear, MaxClearWithin, out float c) || c < 0f)
                {
                    problem = Json.Error("bad-request", $"\"clearWithin\" must be a number from 0 to {MaxClearWithin} m.");
                    return null;
                }
                clear = c;
            }

            return new TrackArgs { X = x, Z = z, Label = label, ClearWithin = clear };
        }

        /// <summary>Strips control characters and replaces angle brackets with spaces.</summary>
        public static string Clean(string text)
        {
            return new string((text ?? "").Where(c => !char.IsControl(c))
                .Select(c => c == '<' || c == '>' ? ' ' : c).ToArray()).Trim();
        }

        /// <summary>A distance the way a person reads it: metres under a kilometre, else kilometres.</summary>
        public static string Distance(float metres)
        {
            // NaN or a negative distance is shown as "0 m" rather than producing a negative or
            // "NaN" string.
            if (float.IsNaN(metres) || metres < 0f) metres = 0f;
            // The cut is at 999.5 rather than 1000 so a value that would round to "1000 m" is
            // shown as "1.0 km" instead; for example 999.6 gives "1.0 km" and 999.4 gives "999 m".
            return metres < 999.5f
                ? Math.Round((double)metres).ToString("0", CultureInfo.InvariantCulture) + " m"
                : (metres / 1000f).ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        /// <summary>Reads a JSON number field into a float, rejecting everything that is not a finite number.</summary>
        static bool Coordinate(JToken token, float max, out float value)
        {
            value = 0f;
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) return false;
            double d = token.Value<double>();
            // The range check is done on the double before narrowing, so an out-of-range value is
            // rejected rather than rounded into range or turned into infinity by the cast.
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > max) return false;
            value = (float)d;
            return true;
        }
    }
}
