/*
 * Plain mutable data holders, with no behavior of their own, that a Snapshot gathers into one
 * record: world details, the local player, an optional ship and wind, and lists of other players,
 * creatures, pins and icons.
 */
namespace LiveSeedMap
{
    public sealed class WorldInfo
    {
        public string Name;
        public string Seed;
        public int Hash;
        public int Generation;
        public long Uid;
    }

    public sealed class SelfInfo
    {
        public string Name;
        public float X;
        /// <summary>
        /// Only this type stores a Y coordinate; every other position here uses X and Z alone.
        /// </summary>
        public float Y;
        public float Z;
        public float Heading;
        public bool Dead;
    }

    public sealed class PlayerSpot
    {
        public string Name;
        public float X;
        public float Z;
    }

    public sealed class Creature
    {
        public string Prefab;
        public string Name;
        public int Level;
        public float Health;
        public float MaxHealth;
        public float X;
        public float Z;
        public bool Tamed;
        public bool Boss;
        public bool Hostile;
    }

    public sealed class Pin
    {
        public int Type;
        public string Name;
        public float X;
        public float Z;
        public bool Checked;
        public bool Shared;
    }

    public sealed class Icon
    {
        public string Prefab;
        public float X;
        public float Z;
    }

    public sealed class ShipInfo
    {
        public string Prefab;
        public string Name;
        public string Sail;
        public float X;
        public float Z;
        public float Heading;
        public float Speed;
    }

    public sealed class WindInfo
    {
        public float Angle;
        public float Intensity;
    }

    public sealed class Snapshot
    {
        /// <summary>
        /// Object references such as World, Self, Ship, Wind and Track are null until assigned.
        /// </summary>
        public WorldInfo World;
        public SelfInfo Self;
        public float Reach;
        public bool PinWrites;
        public string FocusKey;
        public ShipInfo Ship;
        public WindInfo Wind;
        /// <summary>
        /// These version fields are nullable, so an unset value stays distinct from a version of
        /// zero.
        /// </summary>
        public int? ExploredVersion;
        public int? PortalsVersion;
        public int? BuildingsVersion;
        public bool Tracking;
        public TrackInfo Track;
        /// <summary>
        /// Each array starts empty rather than null, so a Snapshot built without them can still be
        /// iterated safely.
        /// </summary>
        public PlayerSpot[] Players = new PlayerSpot[0];
        public Creature[] Creatures = new Creature[0];
        public Pin[] Pins = new Pin[0];
        public Icon[] Icons = new Icon[0];
    }
}
