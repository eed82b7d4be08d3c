using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace LiveSeedMap
{
    /// <summary>
    /// Builds one snapshot of the world, for the external streamer to encode.
    ///
    /// Returns an empty snapshot until a world is loaded.
    /// </summary>
    public static class Capture
    {
        // ZNet.m_world is not public, so go through reflection.
        internal static readonly FieldInfo WorldField = AccessTools.Field(typeof(ZNet), "m_world");
        // Minimap.m_pins is private as well.
        internal static readonly FieldInfo PinsField = AccessTools.Field(typeof(Minimap), "m_pins");

        public static Snapshot Take()
        {
            var s = new Snapshot();

            var net = ZNet.instance;
            // The ZNet check comes first, so the reflected read is only attempted once a ZNet
            // exists.
            var world = net ? (World)WorldField.GetValue(null) : null;
            if (world == null || !ZoneSystem.instance)
            {
                // Still on the start screen, or a world is loading.
                return s;
            }

            s.World = new WorldInfo
            {
                Name = world.m_name,
                Seed = world.m_seedName,
                Hash = world.m_seed,
                Uid = world.m_uid,
                Generation = world.m_worldGenVersion,
            };
            // Uses the synced simulation distance, so the reach matches the session's setting.
            s.Reach = Reach(ZNet.instance.GetSyncedSimulationDistance(), ZoneSystem.instance.m_zoneSize);

            var player = Player.m_localPlayer;
            if (player)
            {
                var position = player.transform.position;
                s.Self = new SelfInfo
                {
                    Name = player.GetPlayerName(),
                    X = position.x,
                    Y = position.y,
                    Z = position.z,
                    Heading = player.transform.rotation.eulerAngles.y,
                    Dead = player.IsDead(),
                };
                s.Ship = ShipOf(player);
            }
            s.Wind = Wind();
            // Unscaled time keeps the two-second hash throttle running while the game's time scale
            // is changed or zero.
            s.ExploredVersion = Explored.Version(Time.unscaledTime);
            s.PortalsVersion = Portals.Version;
            s.BuildingsVersion = Buildings.Version;
            s.Track = Track.Current;

            // Everyone but you. GetOtherPublicPlayers() never includes the
            // local player, so this is what it sounds like.
            var others = new List<ZNet.PlayerInfo>();
            ZNet.instance.GetOtherPublicPlayers(others);
            // Other players carry only X and Z. Their height is not sent.
            s.Players = others
                .Select(info => new PlayerSpot
                {
                    Name = info.m_name.FilterUGC(UGCType.CharacterName, info.m_characterID.UserID),
                    X = info.m_position.x,
                    Z = info.m_position.z,
                })
                .ToArray();

            // Every living Character that is not a player, meaning mobs and
            // pets. The streamer decides which ones are close enough to show.
            s.Creatures = Character.GetAllCharacters()
                .Where(character => character && !character.IsPlayer() && !character.IsDead())
                .Select(character =>
                {
                    var position = character.transform.position;
                    // The Unity bool check in the filter above drops destroyed characters as well
                    // as null ones.
                    return new Creature
                    {
                        Prefab = Utils.GetPrefabName(character.gameObject),
                        Name = character.m_name,
                        Level = character.GetLevel(),
                        Health = character.GetHealth(),
                        MaxHealth = character.GetMaxHealth(),
                        X = position.x,
                        Z = position.z,
                        Tamed = character.IsTamed(),
                        Boss = character.IsBoss(),
                        // An enemy of the local player driven by monster AI.
                        Hostile = player
                            && BaseAI.IsEnemy(character, player)
                            && character.GetBaseAI() is MonsterAI,
                    };
                })
                .ToArray();

            if (Minimap.instance)
            {
                // Only pins with m_save are sent. Shared means the pin has a nonzero owner ID.
                s.Pins = ((List<Minimap.PinData>)PinsField.GetValue(Minimap.instance))
                    .Where(pin => pin.m_save)
                    .Select(pin => new Pin
                    {
                        Type = (int)pin.m_type,
                        Name = pin.m_name,
                        X = pin.m_pos.x,
                        Z = pin.m_pos.z,
                        Checked = pin.m_checked,
                        Shared = pin.m_ownerID != 0,
                    })
                    .ToArray();
            }

            // Location icons come keyed by world position, so two icons never share one exact
            // spot.
            var icons = new Dictionary<Vector3, string>();
            ZoneSystem.instance.GetLocationIcons(icons);
            s.Icons = icons.Select(icon => new Icon
            {
                Prefab = icon.Value,
                X = icon.Key.x,
                Z = icon.Key.z,
            }).ToArray();

            return s;
        }

        /// <summary>
        /// Null when you are not on one.
        ///
        /// Player.GetControlledShip() is only the ship you are steering, so
        /// GetLocalShip() is the fallback for standing on a ship without
        /// steering it.
        /// </summary>
        private static ShipInfo ShipOf(Player player)
        {
            var ship = player.GetControlledShip();
            if (!ship)
            {
                ship = Ship.GetLocalShip();
            }
            if (!ship)
            {
                return null;
            }

            var transform = ship.transform;
            // A ship without a Piece component is sent with an empty name.
            var piece = ship.GetComponent<Piece>();
            return new ShipInfo
            {
                Prefab = Utils.GetPrefabName(ship.gameObject),
                Name = piece ? piece.m_name : "",
                X = transform.position.x,
                Z = transform.position.z,
                Heading = transform.rotation.eulerAngles.y,
                Speed = ship.GetSpeed(),
                Sail = ship.GetSpeedSetting().ToString().ToLowerInvariant(),
            };
        }

        private static WindInfo Wind()
        {
            var env = EnvMan.instance;
            if (!env)
            {
                return null;
            }
            var direction = env.GetWindDir();
            // Atan2(x, z) gives a compass-style angle: 0 along +z, 90 along +x. A wind of (1, 0,
            // 0) gives 90.
            var angle = Mathf.Atan2(direction.x, direction.z) * Mathf.Rad2Deg;
            return new WindInfo
            {
                Angle = angle < 0 ? angle + 360 : angle,
                Intensity = Mathf.Clamp01(env.GetWindIntensity()),
            };
        }

        /// <summary>
        /// Horizontal distance in metres you are allowed to see things at.
        ///
        /// In classic mode this is the near simulation distance in zones.
        /// Otherwise it is the distance out to the edge of the simulated zone
        /// square, less a zone diagonal, so the circle stays inside it.
        /// </summary>
        public static float Reach(SimulationDistance distance, float zone)
        {
            if (distance.IsClassic)
            {
                // With near 2 and a 64 m zone, this gives 128.
                return distance.NearSimulationDistance * zone;
            }
            // The 0.5 reaches from the centre of your zone to its edge. With near 2 and zone 64:
            // 2.5 × 64 − 90.5 ≈ 69.5. With near 0 the result would be negative, so it is clamped
            // to 0.
            return Mathf.Max(0, (distance.NearSimulationDistance + 0.5f) * zone - zone * Mathf.Sqrt(2));
        }
    }
}
