/*
 * Runs xUnit checks against the plug-in's own classes, with no game running. The checks cover the
 * reach formula, the JSON a snapshot writes, how the building and portal books sweep, load and
 * version themselves, how pin and track requests are parsed, and how screen focus, typing and key
 * labels are read. Tests that use ExampleWorld wrap their work in try/finally so that Unload
 * always runs. Otherwise the static instances it sets would carry over into later tests.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using LiveSeedMap.Example;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace LiveSeedMap.Tests;

/// <summary>The rules the jobs rest on, through the plug-in's own classes.</summary>
public class RuleTests
{
    [Fact]
    public void ReachIsZonesInClassicElseInsideTheSimulatedSquare()
    {
        // In classic mode the reach is the zone count times the zone size: 2 × 64 = 128.
        Assert.Equal(128f, Capture.Reach(new SimulationDistance { IsClassic = true, NearSimulationDistance = 2 }, 64f));
        // Otherwise it is 2.5 × 64 − 64 × √2 ≈ 160 − 90.51 = 69.49, compared to three decimal
        // places.
        Assert.Equal(2.5f * 64f - 64f * Mathf.Sqrt(2f), Capture.Reach(new SimulationDistance { NearSimulationDistance = 2 }, 64f), 3);
        Assert.Equal(0f, Capture.Reach(new SimulationDistance { NearSimulationDistance = 0 }, 64f));
    }

    [Fact]
    public void SnapshotWithoutWorldOrSelfSendsNoCreatures()
    {
        // With no world loaded, world and self come out as JSON null and pins as an empty list.
        var empty = JObject.Parse(Json.Write(Capture.Take(), float.PositiveInfinity));
        Assert.Equal(JTokenType.Null, empty["world"].Type);
        Assert.Equal(JTokenType.Null, empty["self"].Type);
        Assert.Empty(empty["pins"]);

        var snapshot = new Snapshot { Creatures = new[] { new Creature { Prefab = "Ghoul" } } };
        // A snapshot that holds a creature but has no self still writes an empty creatures list.
        Assert.Empty(JObject.Parse(Json.Write(snapshot, float.PositiveInfinity))["creatures"]);
    }

    [Fact]
    public void BuildingBookSweepsAtOnceWhenCompleteElseAfterTenLoadedSeconds()
    {
        var book = new BuildingBook("1");
        book.Observe("wall", 0f, 0f, 0f, 0f, 0f, 0f, 1f, 7L);
        book.Observe("wall", 500f, 0f, 0f, 0f, 0f, 0f, 1f, 7L);
        var none = new HashSet<PieceKey>();
        System.Func<float, float, bool> nearOrigin = (x, z) => x < 100f;
        // The sweeps add 4 seconds each: after 4 and 8 seconds nothing changes, and at 12 the
        // seen-nothing wall near the origin goes. The wall at x = 500 stays because it lies
        // outside the loaded test.
        Assert.False(book.Sweep(none, nearOrigin, 4f, false));
        Assert.False(book.Sweep(none, nearOrigin, 4f, false));
        Assert.True(book.Sweep(none, nearOrigin, 4f, false));
        Assert.Equal(1, book.Count);
        // A sweep marked complete acts at once and drops the unloaded wall as well.
        Assert.True(book.Sweep(none, nearOrigin, 0f, true));
        Assert.Equal(0, book.Count);
    }

    [Fact]
    public void BuildingBookLoadsOnlyItsWorldAndRowsInsideItsTables()
    {
        // Of the six rows, one names the empty prefab, one indexes past the prefab table, one
        // indexes past the creator table and one is short. Only two are expected to load.
        const string saved = "{\"world\":\"1\",\"prefabs\":[\"wall\",\"\"],\"creators\":[\"7\"],\"pieces\":" +
            "[[0,0,1,2,3,0,0,0,1],[1,0,1,2,3,0,0,0,1],[5,0,1,2,3,0,0,0,1],[0,3,1,2,3,0,0,0,1],[0,0,1,2],[0,0,4,5,6,0,0,0,1]]}";
        Assert.Equal(2, BuildingBook.Load(saved, "1").Count);
        Assert.Equal(0, BuildingBook.Load(saved, "2").Count);
        Assert.Equal(0, BuildingBook.Load("{not json", "1").Count);
    }

    [Fact]
    public void PortalBookSweepsKeepsUnloadedAndDropsAfterTenSeconds()
    {
        var book = new PortalBook("1");
        var near = new PortalRecord { Prefab = "portal", X = 1f };
        var far = new PortalRecord { Prefab = "portal", X = 900f };
        book.Observe(near);
        book.Observe(far);
        var none = new List<string>();
        // Four 2-second passes make 8 seconds and change nothing. The fifth reaches 10, drops the
        // loaded portal and keeps the one at x = 900.
        for (int pass = 0; pass < 4; pass++) Assert.False(book.Sweep(none, portal => portal.X < 100f, 2f, false));
        Assert.True(book.Sweep(none, portal => portal.X < 100f, 2f, false));
        Assert.Null(book.Get(near.Key));
        Assert.NotNull(book.Get(far.Key));
        Assert.True(book.Sweep(none, portal => false, 2f, true));
        Assert.Equal(0, book.Count);
    }

    [Fact]
    public void PortalBookLoadsItsWorldSkipsIncompleteAndKeepsItsVersion()
    {
        // The second portal lacks y and tag, and the third lacks prefab. Only the first one
        // counts.
        const string saved = "{\"world\":\"1\",\"portals\":[{\"prefab\":\"portal\",\"x\":1,\"y\":2,\"z\":3,\"tag\":\"Home\"}," +
            "{\"prefab\":\"portal\",\"x\":1,\"z\":3},{\"x\":1,\"y\":2,\"z\":3}]}";
        var book = PortalBook.Load(saved, "1");
        Assert.Equal(1, book.Count);
        Assert.Equal(0, PortalBook.Load(saved, "2").Count);
        var version = book.Version;
        // Seeing the same portal again and removing an unknown key both return false and leave
        // Version alone. A changed tag returns true and moves it.
        Assert.False(book.Observe(new PortalRecord { Prefab = "portal", X = 1f, Y = 2f, Z = 3f, Tag = "Home" }));
        Assert.False(book.Remove("portal@9.0,9.0,9.0"));
        Assert.Equal(version, book.Version);
        Assert.True(book.Observe(new PortalRecord { Prefab = "portal", X = 1f, Y = 2f, Z = 3f, Tag = "Away" }));
        Assert.NotEqual(version, book.Version);
    }

    /// <summary>
    /// Type 4 is Death in the shown Minimap.PinType, while 3 and 6 are accepted elsewhere. The
    /// other bodies give a float type, a type past int range (2³²), a numeric name, x past the
    /// 10500 bound, a string x, a string checked and an array.
    /// </summary>
    [Theory]
    [InlineData("{\"type\":4,\"x\":1,\"z\":1}")]
    [InlineData("{\"type\":1.0,\"x\":1,\"z\":1}")]
    [InlineData("{\"type\":4294967296,\"x\":1,\"z\":1}")]
    [InlineData("{\"type\":3,\"name\":7,\"x\":1,\"z\":1}")]
    [InlineData("{\"type\":3,\"x\":10500.5,\"z\":1}")]
    [InlineData("{\"type\":3,\"x\":\"12\",\"z\":1}")]
    [InlineData("{\"type\":3,\"x\":1,\"z\":1,\"checked\":\"yes\"}")]
    [InlineData("[1]")]
    public void PinArgsRefuseWhatIsNotAWritablePin(string body)
    {
        Assert.Null(PinArgs.Parse(body, out var problem));
        Assert.NotNull(problem);
    }

    [Fact]
    public void PinArgsCleanTheNameBeforeMeasuringIt()
    {
        var name = new string('a', 64);
        // 64 letters plus a bell character pass, and the name comes back as the 64 letters. So the
        // control character is removed before the length is checked, and a 65th letter fails.
        var pin = PinArgs.Parse("{\"type\":6,\"name\":\"" + name + "\\u0007\",\"x\":-10500,\"z\":0,\"checked\":true}", out _);
        Assert.Equal(name, pin.Name);
        Assert.True(pin.Checked);
        Assert.Null(PinArgs.Parse("{\"type\":6,\"name\":\"" + name + "b\",\"x\":0,\"z\":0}", out _));
    }

    [Theory]
    [InlineData("{\"x\":10501,\"z\":0}")]
    [InlineData("{\"x\":0,\"z\":0,\"label\":5}")]
    [InlineData("{\"x\":0,\"z\":0,\"clearWithin\":1000.5}")]
    [InlineData("{\"x\":0,\"z\":0,\"clearWithin\":-1}")]
    public void TrackArgsRefuseBadTargets(string body)
    {
        // The rejected bodies are x past 10500, a numeric label, clearWithin past 1000 and a
        // negative clearWithin.
        Assert.Null(TrackArgs.Parse(body, out var problem));
        Assert.NotNull(problem);
    }

    [Fact]
    public void TrackArgsCleanLabelsAndShowDistancesInKilometresFrom999Point5()
    {
        // " a<b\n " comes out as "a b", and a 65-letter label is refused.
        Assert.Equal("a b", TrackArgs.Parse("{\"x\":0,\"z\":0,\"label\":\" a<b\\n \"}", out _).Label);
        Assert.Null(TrackArgs.Parse("{\"x\":0,\"z\":0,\"label\":\"" + new string('a', 65) + "\"}", out _));
        // 999.4 rounds to "999 m", while 999.6 would round to 1000 and so switches to "1.0 km".
        // NaN shows as "0 m".
        Assert.Equal("999 m", TrackArgs.Distance(999.4f));
        Assert.Equal("1.0 km", TrackArgs.Distance(999.6f));
        Assert.Equal("1.2 km", TrackArgs.Distance(1234f));
        Assert.Equal("0 m", TrackArgs.Distance(float.NaN));
    }

    [Fact]
    public void FocusFindsInventorySlotsAndCraftingRows()
    {
        ExampleWorld.Load();
        try
        {
            InventoryGui.instance.m_visible = true;
            ZInput.pointerPosition = new Vector3(110f, 90f, 0f);
            // The point (110, 90) lies over the Bread slot, and (500, 305) over the first crafting
            // row, Club.
            Assert.Equal("Bread", Focus.Find().Prefab);
            ZInput.pointerPosition = new Vector3(500f, 305f, 0f);
            Assert.Equal("Club", Focus.Find().Prefab);
            // With that row's panel inactive, the same point finds Torch, so a hidden row is
            // passed over.
            InventoryGui.instance.m_availableRecipes[0].InterfaceElement.SetActive(false);
            Assert.Equal("Torch", Focus.Find().Prefab);
        }
        finally { ExampleWorld.Unload(); }
    }

    [Fact]
    public void TypingHoldsTheKeyBack()
    {
        ExampleWorld.Load();
        try
        {
            // Either a focused chat or a pin being named counts as typing.
            Assert.False(Focus.Typing());
            Chat.instance.m_focused = true;
            Assert.True(Focus.Typing());
            Chat.instance.m_focused = false;
            Minimap.instance.m_namingPin = true;
            Assert.True(Focus.Typing());
        }
        finally { ExampleWorld.Unload(); }
    }

    [Fact]
    public void KeyLabelPutsModifiersFirst()
    {
        // J is also given as a modifier but appears once, after the modifier. KeyCode.None gives
        // no label.
        Assert.Equal("LeftControl + J", Json.KeyLabel(new KeyboardShortcut(KeyCode.J, KeyCode.LeftControl, KeyCode.J)));
        Assert.Null(Json.KeyLabel(new KeyboardShortcut(KeyCode.None)));
    }
}
