/*
 * Sets up a small loaded world by filling the game's static singletons and creating root
 * GameObjects for the network, zones, environment, player, ship, creatures, minimap, chat, build
 * pieces, nearby objects and the inventory screen. Every top-level object passes through Root,
 * which records it so that Unload can destroy it and reset the singletons. Nearby and Loaded read
 * ZNetScene.instance and ZDOMan.instance, so Load calls them only after BuildPieces has created
 * the ZNetScene and a ZDOMan. GroundItems is filled here and read by the host when the player
 * points at an item.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace LiveSeedMap.Example;

/// <summary>
/// A small loaded world made of the game's stand-ins: what the game holds once a player stands in
/// a world. <see cref="Unload"/> takes it all down again, as leaving to the menu does.
/// </summary>
public static class ExampleWorld
{
    public const long Uid = 1734567890123;
    /// <summary>
    /// Serves as the local player's id, as the owner passed to the ZDOMan, and as the creator of
    /// the pieces the player built; Built treats 0 as "no creator".
    /// </summary>
    public const long PlayerID = 1001;

    /// <summary>
    /// Holds every object made by Root, prefabs included. Objects made by Child are not listed,
    /// because they are destroyed along with their parent.
    /// </summary>
    private static readonly List<GameObject> roots = new List<GameObject>();

    /// <summary>The items lying on the ground, which the player can point at.</summary>
    public static readonly List<ItemDrop> GroundItems = new List<ItemDrop>();

    public static void Load()
    {
        // The world's seed is the stable hash of its seed name, so the two values always agree.
        ZNet.m_world = new World
        {
            m_name = "Example", m_seedName = "HkzQ2XwR", m_seed = "HkzQ2XwR".GetStableHashCode(), m_uid = Uid, m_worldGenVersion = 2,
        };
        var net = Root("ZNet").AddComponent<ZNet>();
        net.m_otherPlayers.Add(new ZNet.PlayerInfo { m_name = "Ragna", m_characterID = new ZDOID(2002, 1), m_position = new Vector3(-120f, 40f, 64f) });
        var zones = Root("ZoneSystem").AddComponent<ZoneSystem>();
        // Location icons are keyed by world position, with the location's name as the value.
        zones.m_locationIcons[new Vector3(0f, 30f, 0f)] = "StartAltar";
        zones.m_locationIcons[new Vector3(800f, 35f, -600f)] = "Merchant";
        var env = Root("EnvMan").AddComponent<EnvMan>();
        env.m_windDir = new Vector3(1f, 0f, 0f);
        env.m_windIntensity = 0.456f;
        // These singletons are plain static fields set here, so Unload clears them by hand; the
        // component-based ones go away with their destroyed roots.
        WorldGenerator.instance = new WorldGenerator();
        ZInput.instance = new ZInput();
        Localization.instance = new Localization();
        foreach (var (token, word) in new[]
        {
            ("piece_woodwall", "Wood wall"), ("piece_workbench", "Workbench"), ("piece_roof45", "Wood roof 45°"),
            ("piece_portal", "Portal"), ("piece_sapling", "Carrot seeds"),
        })
            Localization.instance.m_words[token] = word;

        // The player stands at (10, 32, 5) facing a yaw of 90 degrees, and the other objects are
        // placed around this point.
        var player = Root("Player(Clone)", new Vector3(10f, 32f, 5f)).AddComponent<Player>();
        player.m_playerName = "Astrid";
        player.m_playerID = PlayerID;
        player.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
        Player.m_localPlayer = player;
        // The raft shares the player's X and Z and sits 2 units lower, so the player stands aboard
        // it.
        var ship = Root("Raft(Clone)", new Vector3(10f, 30f, 5f)).AddComponent<Ship>();
        ship.transform.rotation = Quaternion.Euler(0f, 45f, 0f);
        ship.m_speed = 2.5f;
        ship.m_speedSetting = Ship.Speed.Half;
        ship.gameObject.AddComponent<Piece>().m_name = "$ship_raft";

        // Each callback runs after the Character's defaults are set, so it can override level,
        // health, tamed or boss.
        Creature<MonsterAI>("Ghoul", new Vector3(30f, 31f, 20f), 2, creature => { creature.m_level = 2; creature.m_health = 60f; creature.m_maxHealth = 80f; });
        Creature<MonsterAI>("Wolf", new Vector3(15f, 32f, 10f), 2, creature => creature.m_tamed = true);
        Creature<MonsterAI>("StoneGiant", new Vector3(60f, 36f, -40f), 2, creature => { creature.m_boss = true; creature.m_health = creature.m_maxHealth = 5000f; });
        Creature<BaseAI>("Deer", new Vector3(310f, 40f, 5f), 1, creature => { });

        var minimap = Root("Minimap").AddComponent<Minimap>();
        // Marks rows 120 to 135 and columns 120 to 140 of the row-major explored grid. Columns 120
        // to 135 go into m_explored and the five columns 136 to 140 go into m_exploredOthers. For
        // example, row 120 and column 136 sets m_exploredOthers[120 * m_textureSize + 136].
        for (int row = 120; row < 136; row++)
            for (int column = 120; column < 141; column++)
                (column < 136 ? minimap.m_explored : minimap.m_exploredOthers)[row * minimap.m_textureSize + column] = true;
        minimap.AddPin(new Vector3(100f, 0f, -200f), Minimap.PinType.Dot, "Copper", true, false, 0L, default);
        minimap.AddPin(new Vector3(-300f, 0f, 420f), Minimap.PinType.House, "Ragna's house", true, true, 2002L, default);
        minimap.AddPin(new Vector3(40f, 0f, 40f), Minimap.PinType.Death, "", false, false, 0L, default);

        Root("Chat").AddComponent<Chat>();
        // These three calls must stay in this order: Nearby and Inventory use the prefabs, scene
        // and ZDOMan that BuildPieces creates.
        BuildPieces();
        Nearby();
        Inventory();
    }

    /// <summary>Destroys every object of the world and forgets the game's plain singletons.</summary>
    public static void Unload()
    {
        // Destroying a root also destroys its Child objects. Clearing the two lists afterwards
        // lets a later Load start over.
        foreach (var root in roots) Object.Destroy(root);
        roots.Clear();
        GroundItems.Clear();
        Player.m_localPlayer = null;
        ZDOMan.instance = null;
        WorldGenerator.instance = null;
        ZInput.instance = null;
        Localization.instance = null;
    }

    private static GameObject Root(string name, Vector3 position = default)
    {
        var root = new GameObject(name);
        root.transform.position = position;
        roots.Add(root);
        return root;
    }

    /// <summary>
    /// The child is not added to roots, so it lives and dies with its parent.
    /// </summary>
    private static GameObject Child(GameObject parent, string name, Vector3 localPosition)
    {
        var child = new GameObject(name);
        child.transform.parent = parent.transform;
        child.transform.localPosition = localPosition;
        return child;
    }

    /// <summary>
    /// Names the body "&lt;prefab&gt;(Clone)", which is how loaded instances are named. Its display
    /// token is the lowercased prefab, for example "StoneGiant" gives "$enemy_stonegiant". The AI
    /// component of type T is added before the callback runs.
    /// </summary>
    private static void Creature<T>(string prefab, Vector3 at, int faction, System.Action<Character> set) where T : BaseAI
    {
        var body = Root(prefab + "(Clone)", at);
        var creature = body.AddComponent<Character>();
        creature.m_name = "$enemy_" + prefab.ToLowerInvariant();
        creature.m_faction = faction;
        body.AddComponent<T>();
        set(creature);
    }

    /// <summary>
    /// A prefab is an inactive template kept in roots so that Unload removes it. It gets a Piece
    /// only when a piece name is given, which is why "Carrot" has none.
    /// </summary>
    private static GameObject Prefab(string name, string pieceName = null)
    {
        var prefab = Root(name);
        prefab.SetActive(false);
        if (pieceName != null) prefab.AddComponent<Piece>().m_name = pieceName;
        return prefab;
    }

    private static void BuildPieces()
    {
        var scene = Root("ZNetScene").AddComponent<ZNetScene>();
        var game = Root("Game").AddComponent<Game>();
        var zdos = new ZDOMan(PlayerID);

        var wall = Prefab("wood_wall", "$piece_woodwall");
        wall.GetComponent<Piece>().m_category = Piece.PieceCategory.Building;
        wall.AddComponent<WearNTear>();
        var wallBox = wall.AddComponent<BoxCollider>();
        wallBox.center = new Vector3(0f, 1f, 0f);
        wallBox.size = new Vector3(2f, 2f, 0.2f);

        var bench = Prefab("workbench", "$piece_workbench");
        bench.GetComponent<Piece>().m_category = Piece.PieceCategory.Crafting;
        bench.AddComponent<CraftingStation>();
        bench.AddComponent<WearNTear>();
        bench.AddComponent<BoxCollider>().size = new Vector3(2f, 1f, 1f);
        // The sphere's radius of 10 is doubled by the child's scale of 2, so the base and heat
        // area reaches about 20 units around a point 0.5 in front of the bench.
        var area = Child(bench, "PlayerBase", new Vector3(0f, 0f, 0.5f));
        area.AddComponent<EffectArea>().m_type = EffectArea.Type.PlayerBase | EffectArea.Type.Heat;
        var sphere = area.AddComponent<SphereCollider>();
        sphere.radius = 10f;
        sphere.isTrigger = true;
        area.transform.localScale = new Vector3(2f, 2f, 2f);

        var roof = Prefab("wood_roof_45", "$piece_roof45");
        roof.AddComponent<WearNTear>();
        var slope = Child(roof, "collider", new Vector3(0f, 0.5f, 0f)).AddComponent<MeshCollider>();
        // The four corners rise from y 0 at x −1 to y 2 at x 1, a rise of 2 over a run of 2, which
        // gives the 45-degree slope.
        slope.sharedMesh = new Mesh
        {
            vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(1f, 2f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 2f, 1f) },
        };

        var portal = Prefab("portal_wood", "$piece_portal");
        portal.AddComponent<TeleportWorld>();
        portal.AddComponent<WearNTear>();
        portal.AddComponent<BoxCollider>().size = new Vector3(2f, 3f, 0.5f);
        // The portal prefab is listed both in the game's portal prefabs and, below, in the scene's
        // prefabs.
        game.m_portalPrefabs.Add(portal);

        var carrot = Prefab("Carrot");
        carrot.AddComponent<Pickable>();
        var sapling = Prefab("sapling_carrot", "$piece_sapling");
        sapling.AddComponent<Plant>().m_grownPrefabs = new[] { carrot };
        scene.m_prefabs.AddRange(new[] { wall, bench, roof, portal, carrot, sapling });

        // Pieces passed creator 0, the carrot and the ruin wall, get no creator value on their
        // ZDO.
        Built(zdos, wall, new Vector3(20f, 32f, 10f), 90f, PlayerID);
        Built(zdos, bench, new Vector3(14f, 33f, 12f), 0f, PlayerID);
        Built(zdos, roof, new Vector3(20f, 35f, 12f), 0f, PlayerID);
        Built(zdos, carrot, new Vector3(8f, 31f, 0f), 0f, 0L);
        Built(zdos, wall, new Vector3(200f, 30f, 200f), 0f, 0L); // a ruin's wall: nobody built it
        var home = Built(zdos, portal, new Vector3(18f, 32f, -6f), 0f, PlayerID);
        var away = Built(zdos, portal, new Vector3(400f, 40f, 300f), 180f, PlayerID);
        var lone = Built(zdos, portal, new Vector3(-50f, 30f, 80f), 0f, PlayerID);
        // The two "Home" portals are linked to each other in both directions. The "Far" portal has
        // its own tag and no connection.
        home.Set(ZDOVars.s_tag, "Home");
        away.Set(ZDOVars.s_tag, "Home");
        lone.Set(ZDOVars.s_tag, "Far");
        home.SetConnection(ZDOExtraData.ConnectionType.Portal, away.m_uid);
        away.SetConnection(ZDOExtraData.ConnectionType.Portal, home.m_uid);
    }

    /// <summary>
    /// The ZDO is keyed by the stable hash of the prefab's name, the same hash that Loaded uses.
    /// Its rotation is a pure yaw of the given heading.
    /// </summary>
    private static ZDO Built(ZDOMan zdos, GameObject prefab, Vector3 at, float heading, long creator)
    {
        var zdo = zdos.CreateNewZDO(at, prefab.name.GetStableHashCode());
        zdo.m_rotation = Quaternion.Euler(0f, heading, 0f);
        if (creator != 0L) zdo.Set(ZDOVars.s_creator, creator);
        return zdo;
    }

    /// <summary>Loaded objects around the player: trees, rocks, pickables, a destructible, and some of no kind.</summary>
    private static void Nearby()
    {
        var scene = ZNetScene.instance;
        var beech = Prefab("Beech1");
        beech.AddComponent<TreeBase>();
        scene.m_prefabs.Add(beech);
        // Only Beech1 gets a prefab in the scene. The other instances exist only as loaded
        // objects, and the Bush gets no component at all.
        Loaded("Beech1", new Vector3(25f, 33f, -10f)).AddComponent<TreeBase>();
        Loaded("Beech1", new Vector3(-40f, 34f, -30f)).AddComponent<TreeBase>();
        Loaded("Rock_4", new Vector3(-20f, 31f, 15f)).AddComponent<MineRock5>();
        Loaded("Pickable_Mushroom", new Vector3(5f, 31f, 12f)).AddComponent<Pickable>();
        Loaded("Boulder", new Vector3(150f, 30f, 150f)).AddComponent<Destructible>();
        Loaded("Bush", new Vector3(3f, 31f, 3f));

        var coins = Loaded("Coins", new Vector3(12f, 32f, 4f));
        var drop = coins.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_coins";
        // The coin's collider sits on a child, and the host's hover picks the first collider under
        // the item, so this child is what the player points at.
        Child(coins, "collider", Vector3.zero).AddComponent<BoxCollider>();
        GroundItems.Add(drop);
    }

    /// <summary>
    /// Creates a ZDO at the same position with the prefab's name hash and maps it to a new ZNetView
    /// in the scene's instance table. This requires ZNetScene.instance and ZDOMan.instance to exist
    /// already.
    /// </summary>
    private static GameObject Loaded(string prefab, Vector3 at)
    {
        var instance = Root(prefab + "(Clone)", at);
        ZNetScene.instance.m_instances[ZDOMan.instance.CreateNewZDO(at, prefab.GetStableHashCode())] = instance.AddComponent<ZNetView>();
        return instance;
    }

    /// <summary>The inventory screen, closed: a slot of the player's grid, and the crafting list.</summary>
    private static void Inventory()
    {
        var db = Root("ObjectDB").AddComponent<ObjectDB>();
        foreach (var name in new[] { "Bread", "Club", "Torch" })
        {
            var item = Prefab(name);
            item.AddComponent<ItemDrop>().m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            db.m_items.Add(item);
        }

        var gui = Root("InventoryGui").AddComponent<InventoryGui>();
        var grid = Root("PlayerGrid").AddComponent<InventoryGrid>();
        grid.m_uiGroup = grid.gameObject.AddComponent<UIGroupHandler>();
        gui.m_playerGrid = grid;
        var slot = Screen("Slot", 100f, 100f, 64f, 64f);
        var bread = new ItemDrop.ItemData();
        bread.m_shared.m_name = "$item_bread";
        grid.m_slots.Add(new InventoryGrid.Slot { m_rect = slot, m_item = bread });

        // First throws if no ObjectDB item carries the given name, so every name passed here must
        // be among the three items added above.
        InventoryGui.RecipeRow Row(string item, float y) => new InventoryGui.RecipeRow
        {
            Recipe = new Recipe { m_item = db.m_items.First(prefab => prefab.name == item).GetComponent<ItemDrop>() },
            InterfaceElement = Screen("Recipe " + item, 400f, y, 300f, 40f).gameObject,
        };
        gui.m_availableRecipes.Add(Row("Club", 300f));
        gui.m_availableRecipes.Add(Row("Torch", 340f));
        // Index 1 is the Torch row, so the Torch recipe starts out selected.
        gui.m_selectedRecipe = gui.m_availableRecipes[1];
    }

    private static RectTransform Screen(string name, float x, float y, float width, float height)
    {
        var rect = Root(name).AddComponent<RectTransform>();
        rect.position = new Vector3(x, y, 0f);
        rect.size = new Vector2(width, height);
        return rect;
    }
}
