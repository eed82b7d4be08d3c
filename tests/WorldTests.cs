/*
 * Checks what the plug-in serves about the loaded world: explored fog as bit arrays, nearby
 * objects with a capped range, building pieces kept in a file per world across starts, and portals
 * with their links. Most tests open a Session and change the world through Do on the frame thread.
 * The version test builds a Minimap on its own to call Explored.Version without a running host.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace LiveSeedMap.Tests;

/// <summary>What the plug-in reads of the loaded world: fog, nearby objects, buildings and portals.</summary>
public class WorldTests
{
    [Fact]
    public void ExploredDecodesToTheTexelsTheWorldSet()
    {
        using var session = new Session();
        var (status, json) = Session.Get("/v1/explored");
        Assert.Equal(200, status);
        Assert.Equal(256, (int)json["size"]);
        // Each of the 256 × 256 texels is one bit of the decoded bytes. The world set exactly 16 ×
        // 16 of them, so one texel inside and one outside that block are checked, plus one in the
        // others layer.
        var explored = new BitArray(Convert.FromBase64String((string)json["explored"]));
        var others = new BitArray(Convert.FromBase64String((string)json["others"]));
        Assert.True(explored[120 * 256 + 120]);
        Assert.False(explored[120 * 256 + 136]);
        Assert.True(others[135 * 256 + 136]);
        Assert.Equal(16 * 16, explored.Cast<bool>().Count(bit => bit));
        // The explored answer's version matches exploredVersion in the state.
        Assert.Equal((int)json["version"], (int)Session.Get("/v1/state").json["exploredVersion"]);

        // Once the Minimap object is destroyed, the endpoint answers 409 with no-world.
        session.Do(() => UnityEngine.Object.Destroy(Minimap.instance.gameObject));
        var gone = Session.Get("/v1/explored");
        Assert.Equal(409, gone.status);
        Assert.Equal("no-world", (string)gone.json["error"]);
    }

    [Fact]
    public void ExploredVersionMovesOnceATexelChanges()
    {
        var minimap = new GameObject("Minimap").AddComponent<Minimap>();
        try
        {
            // Version takes the game time. One second after the first call the texel change does
            // not show yet; two seconds after, it does.
            var before = Explored.Version(1000f);
            minimap.m_explored[5] = true;
            Assert.Equal(before, Explored.Version(1001f));
            Assert.NotEqual(before, Explored.Version(1002f));
        }
        finally { UnityEngine.Object.Destroy(minimap.gameObject); }
    }

    [Fact]
    public void NearbyKeepsWhatIsInRangeAndOfAKind()
    {
        using var session = new Session();
        // range=50 becomes the radius, and objects come in this order with their kind. Without
        // range the radius is 69.5, and a second Beech1 appears.
        var near = Session.Get("/v1/nearby?range=50").json;
        Assert.Equal(50.0, (double)near["radius"]);
        Assert.Equal(new[] { "Beech1:tree", "Pickable_Mushroom:pickable", "Rock_4:rock" },
            near["objects"].Select(o => (string)o["prefab"] + ":" + (string)o["kind"]));
        var reach = Session.Get("/v1/nearby").json;
        Assert.Equal(69.5, (double)reach["radius"]);
        Assert.Equal(2, reach["objects"].Count(o => (string)o["prefab"] == "Beech1"));
    }

    [Fact]
    public void NearbyNamesThePickableFirstAndCapsTheRadius()
    {
        using var session = new Session();
        session.Do(() =>
        {
            // An object with both a Destructible and a Pickable is reported as pickable, with
            // "(Clone)" dropped from its prefab. A range of 1000 is capped to 400, which still
            // reaches x 300 and the Boulder.
            var both = new GameObject("Berries(Clone)");
            both.AddComponent<Destructible>();
            both.AddComponent<Pickable>();
            ZNetScene.instance.m_instances[ZDOMan.instance.CreateNewZDO(new Vector3(300f, 30f, 5f), 1)] = both.AddComponent<ZNetView>();
        });
        var far = Session.Get("/v1/nearby?range=1000").json;
        Assert.Equal(400.0, (double)far["radius"]);
        Assert.Equal("pickable", (string)far["objects"].Single(o => (string)o["prefab"] == "Berries")["kind"]);
        Assert.Contains(far["objects"], o => (string)o["prefab"] == "Boulder");

        // Without a local player, nearby answers 409.
        session.Do(() => Player.m_localPlayer = null);
        Assert.Equal(409, Session.Get("/v1/nearby").status);
    }

    [Fact]
    public void BuildingsAreServedAndReadBackAtTheNextStart()
    {
        // A config folder passed in is left in place by Dispose, so the buildings file lasts into
        // the next two sessions; the test deletes it at the end.
        var config = Directory.CreateTempSubdirectory("liveseedmap").FullName;
        using (var session = new Session(config: config))
        {
            var (status, book) = Session.Get("/v1/buildings");
            Assert.Equal(200, status);
            Assert.Equal("1001", (string)book["self"]);
            Assert.Equal((int)book["version"], (int)Session.Get("/v1/state").json["buildingsVersion"]);
            var prefabs = book["prefabs"].Select(p => (string)p["id"]).ToList();
            Assert.Equal(7, book["pieces"].Count());
            Assert.DoesNotContain(book["pieces"], row => (float)row[2] == 200f);
            var wall = book["prefabs"][prefabs.IndexOf("wood_wall")];
            Assert.Equal("Wood wall", (string)wall["name"]);
            // The first six values of the wall's first box, the workbench's base, the roof box's
            // 26 values and the Carrot's group are those of the example world.
            Assert.Equal(new[] { -1.0, 0.0, -0.1, 1.0, 0.0, -0.1 }, wall["boxes"][0].Take(6).Select(v => (double)v));
            Assert.Equal(new[] { 0.0, 0.5, 20.0 }, book["prefabs"][prefabs.IndexOf("workbench")]["base"].Select(v => (double)v));
            Assert.Equal(26, book["prefabs"][prefabs.IndexOf("wood_roof_45")]["boxes"][0].Count());
            Assert.Equal("plant", (string)book["prefabs"][prefabs.IndexOf("Carrot")]["group"]);

            session.Do(() =>
            {
                // The new wall is counted after 3.5 s of game clock in frames; the removed piece
                // drops from the count in the very next request.
                var wall2 = ZDOMan.instance.CreateNewZDO(new Vector3(30f, 32f, 30f), "wood_wall".GetStableHashCode());
                wall2.Set(ZDOVars.s_creator, 1001L);
            });
            session.Wait(3.5f);
            Assert.Equal(8, Session.Get("/v1/buildings").json["pieces"].Count());
            session.Do(() => ZDOMan.instance.DestroyZDO(ZDOMan.instance.m_objectsByID.Values.First(zdo => zdo.GetPosition().x == 20f && zdo.GetPosition().z == 10f)));
            Assert.Equal(7, Session.Get("/v1/buildings").json["pieces"].Count());
        }
        // The file is named after the world uid the state reports.
        Assert.True(File.Exists(Path.Combine(config, "LiveSeedMap", "buildings-1734567890123.json")));

        // The added wall is not in the world that loads again: as a client, the plug-in has it from
        // the file until it has been missing from its loaded area for 10 s.
        using (new Session(config: config, loaded: () => ZNet.instance.m_isServer = false))
        {
            // The loaded callback runs before the first frame, so the plug-in starts as a client
            // and serves the added wall from the file.
            var pieces = Session.Get("/v1/buildings").json["pieces"];
            Assert.Equal(8, pieces.Count());
            Assert.Contains(pieces, row => (float)row[2] == 30f);
        }

        // A file that cannot be read is not saved over, so the added wall stays in it.
        var file = Path.Combine(config, "LiveSeedMap", "buildings-1734567890123.json");
        // FileShare.None keeps the file locked for the whole session. Afterwards it still holds
        // the row at 30, so it was not written over.
        using (File.Open(file, FileMode.Open, FileAccess.Read, FileShare.None))
        using (new Session(config: config, loaded: () => ZNet.instance.m_isServer = false)) { }
        Assert.Contains(JObject.Parse(File.ReadAllText(file))["pieces"], row => (float)row[2] == 30f);
        Directory.Delete(config, true);
    }

    [Fact]
    public void PortalsAreServedLinkedAndForgottenWhenBroken()
    {
        using var session = new Session();
        // Portal ids join the prefab and the position to one decimal. The linked pair name each
        // other in "to", and the unlinked one keeps its tag.
        var (status, list) = Session.Get("/v1/portals");
        Assert.Equal(200, status);
        Assert.Equal((int)list["version"], (int)Session.Get("/v1/state").json["portalsVersion"]);
        var portals = list["portals"].ToDictionary(p => (string)p["id"]);
        Assert.Equal(3, portals.Count);
        var home = portals["portal_wood@18.0,32.0,-6.0"];
        Assert.True((bool)home["linked"]);
        Assert.Equal("portal_wood@400.0,40.0,300.0", (string)home["to"]);
        Assert.Equal("portal_wood@18.0,32.0,-6.0", (string)portals["portal_wood@400.0,40.0,300.0"]["to"]);
        var lone = portals["portal_wood@-50.0,30.0,80.0"];
        Assert.False((bool)lone["linked"]);
        Assert.Equal("Far", (string)lone["tag"]);

        // Destroying the lone portal's ZDO removes it from the next answer.
        session.Do(() => ZDOMan.instance.DestroyZDO(ZDOMan.instance.GetPortalList().Single(zdo => zdo.GetPosition().x == -50f)));
        Assert.DoesNotContain(Session.Get("/v1/portals").json["portals"], p => (float)p["x"] == -50f);
    }
}
