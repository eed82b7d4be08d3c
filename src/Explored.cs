using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LiveSeedMap
{
    /// <summary>
    /// The fog-of-war textures.
    ///
    /// Minimap.m_explored holds your own exploration, one bit per minimap
    /// texel, and Minimap.m_exploredOthers the exploration shared by other
    /// players. Both are packed for the streamer, and hashed to tell when
    /// either has changed.
    /// </summary>
    public static class Explored
    {
        private const float HashEvery = 2f;
        /// <summary>
        /// Scratch buffer shared by both planes. It is reallocated only when the word count
        /// changes.
        /// </summary>
        private static int[] words;

        private static readonly FieldInfo ExploredField = AccessTools.Field(typeof(Minimap), "m_explored");
        private static readonly FieldInfo OthersField = AccessTools.Field(typeof(Minimap), "m_exploredOthers");

        private static Minimap owner;
        private static float next;
        private static int? version;

        /// <summary>
        /// Polled by the writer: hashes both planes at most every two seconds,
        /// so the common tick is one timestamp comparison.
        /// </summary>
        public static int? Version(float now, bool force = false)
        {
            var minimap = Minimap.instance;
            if (!minimap)
            {
                owner = null;
                version = null;
                return null;
            }
            // The cache is tied to the Minimap instance, so a new minimap, for example after
            // loading another world, forces a fresh hash.
            if (!force && owner == minimap && version.HasValue && now < next)
            {
                return version;
            }
            owner = minimap;
            next = now + HashEvery;

            var explored = ExploredField?.GetValue(minimap) as BitArray;
            var others = OthersField?.GetValue(minimap) as BitArray;
            // The explored hash is weighted by 31, so swapping the two planes changes the version.
            // The version is null while either field is missing.
            version = explored == null || others == null ? null : Hash(explored) * 31 + Hash(others);
            return version;
        }

        public static ExploredPlanes Read(float now)
        {
            var minimap = Minimap.instance;
            if (!minimap)
            {
                return null;
            }
            var explored = ExploredField?.GetValue(minimap) as BitArray;
            var others = OthersField?.GetValue(minimap) as BitArray;
            if (explored == null || others == null)
            {
                return null;
            }
            return new ExploredPlanes
            {
                Size = minimap.m_textureSize,
                Explored = Pack(explored),
                Others = Pack(others),
                Version = Version(now, true) ?? 0,
            };
        }

        private static byte[] Pack(BitArray bits)
        {
            // Rounds up to whole bytes: 10 bits need 2. BitArray.CopyTo puts bit 0 in the low bit
            // of byte 0.
            var packed = new byte[(bits.Length + 7) / 8];
            bits.CopyTo(packed, 0);
            return packed;
        }

        private static int Hash(BitArray bits)
        {
            // Rounds up to whole 32-bit words: 33 bits need 2.
            var count = (bits.Length + 31) / 32;
            if (words == null || words.Length != count)
            {
                words = new int[count];
            }
            bits.CopyTo(words, 0);
            unchecked
            {
                // FNV-1a offset basis and prime, applied per 32-bit word rather than per byte.
                // Unchecked lets the multiply wrap.
                var hash = (int)2166136261;
                foreach (var word in words)
                {
                    hash = (hash ^ word) * 16777619;
                }
                return hash;
            }
        }
    }
}
