/*
 * Starts the example host through Session, with the plug-in on a fixed local port, and checks its
 * HTTP side. The tests cover cross-origin and Host refusals, the config file it writes, the state
 * snapshot and its range filter, the event stream, pin writes and tracking. Each Session has
 * already run one frame, so the world has been read. Send and Do step the frame thread between
 * requests when the game must react.
 */
using System.IO;
using System.Linq;
using System.Net.Http;
using UnityEngine;
using Xunit;

namespace LiveSeedMap.Tests;

/// <summary>The plug-in as the example starts it, asked over HTTP.</summary>
public class ServerTests
{
    [Fact]
    public void StartsThroughTheLoaderAndGuardsItsDoor()
    {
        using var session = new Session();
        // A preflight from an allowed origin gets 204 with that exact origin echoed back, and POST
        // among the allowed methods.
        var preflight = new HttpRequestMessage(HttpMethod.Options, "/v1/state");
        preflight.Headers.Add("Origin", "https://jalvivex.wiki");
        var response = Session.Http.SendAsync(preflight).Result;
        Assert.Equal(204, (int)response.StatusCode);
        Assert.Equal("https://jalvivex.wiki", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Contains("POST", response.Headers.GetValues("Access-Control-Allow-Methods").Single());

        // Raw writes the bytes exactly as given, so Host and Origin are the test's own. An
        // unlisted origin and a Host other than the loopback address both get 403. The 404 for an
        // unknown path with Host localhost shows that this name passes the Host check.
        Assert.StartsWith("HTTP/1.1 403", Session.Raw("GET /v1/state HTTP/1.1\r\nHost: 127.0.0.1:45892\r\nOrigin: https://elsewhere.example\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 403", Session.Raw("GET /v1/state HTTP/1.1\r\nHost: example.com:45892\r\n\r\n"));
        Assert.StartsWith("HTTP/1.1 404", Session.Raw("GET /v1/nothing HTTP/1.1\r\nHost: localhost:45892\r\n\r\n"));

        // No settings were passed, so Session wrote no .cfg. The file read here is the one the
        // plug-in wrote with its defaults.
        var written = File.ReadAllText(Path.Combine(session.Config, Plugin.Guid + ".cfg"));
        foreach (var key in new[] { "Interval", "Origins", "AllowPinWrites", "ShowOnMapKey", "AllowTracking", "ClearWithin" })
            Assert.Contains(key + " = ", written);
    }

    [Fact]
    public void UsesTheSettingEditedInTheConfigFile()
    {
        // The settings reach the file before host.Start, so the plug-in reads AllowTracking =
        // false when it starts.
        using var session = new Session("[Track]\nAllowTracking = false\n");
        var (status, json) = Session.Call(HttpMethod.Post, "/v1/track", "{\"x\":1,\"z\":2}");
        Assert.Equal(403, status);
        Assert.Equal("tracking-off", (string)json["error"]);
    }

    [Fact]
    public void StateCarriesTheWorldAndRangeLeavesFarCreaturesOut()
    {
        using var session = new Session();
        // The default state includes the Deer. With range=100 it drops out and the Ghoul stays, so
        // the Deer lies beyond 100 and the Ghoul within it.
        var (status, state) = Session.Get("/v1/state");
        Assert.Equal(200, status);
        Assert.Equal("1734567890123", (string)state["world"]["uid"]);
        Assert.Equal("Astrid", (string)state["self"]["name"]);
        Assert.Equal(90.0, (double)state["self"]["heading"]);
        Assert.Equal("Ragna", (string)state["players"].Single()["name"]);
        var ghoul = state["creatures"].Single(c => (string)c["prefab"] == "Ghoul");
        Assert.True((bool)ghoul["hostile"]);
        Assert.False((bool)state["creatures"].Single(c => (string)c["prefab"] == "Wolf")["hostile"]);
        Assert.Contains(state["creatures"], c => (string)c["prefab"] == "Deer");
        // The whole sequence is compared, so the pins must also come in this order.
        Assert.Equal(new[] { "Copper", "Ragna's house" }, state["pins"].Select(p => (string)p["name"]));
        Assert.Equal("half", (string)state["ship"]["sail"]);
        Assert.Equal(90.0, (double)state["wind"]["angle"]);
        Assert.Equal("J", (string)state["focusKey"]);

        var near = Session.Get("/v1/state?range=100").json;
        Assert.DoesNotContain(near["creatures"], c => (string)c["prefab"] == "Deer");
        Assert.Contains(near["creatures"], c => (string)c["prefab"] == "Ghoul");
    }

    [Fact]
    public void StreamSendsSnapshotFrames()
    {
        using var session = new Session();
        // The stream's first line is a data frame holding a full snapshot; Substring(6) cuts the
        // "data: " prefix.
        using var stream = Session.Http.GetStreamAsync("/v1/stream").Result;
        var line = new StreamReader(stream).ReadLine();
        Assert.StartsWith("data: {", line);
        Assert.Equal("Astrid", (string)Newtonsoft.Json.Linq.JObject.Parse(line.Substring(6))["self"]["name"]);
    }

    [Fact]
    public void PinWritesAddCheckAndRemoveOwnPins()
    {
        using var session = new Session("[Pins]\nAllowPinWrites = true\n");
        const string tin = "{\"type\":3,\"name\":\"Tin\",\"x\":10,\"z\":-20}";
        Assert.True((bool)Session.Call(HttpMethod.Post, "/v1/pins", tin).json["added"]);
        // Posting the same pin again does not add a second one.
        Assert.False((bool)Session.Call(HttpMethod.Post, "/v1/pins", tin).json["added"]);
        Assert.False((bool)Pin(Session.Get("/v1/state").json, "Tin")["checked"]);

        // The x here is 10.5 while the pin was added at 10, yet one pin changes, so matching does
        // not need an exact position.
        var check = Session.Call(HttpMethod.Post, "/v1/pins/checked", "{\"type\":3,\"name\":\"Tin\",\"x\":10.5,\"z\":-20,\"checked\":true}");
        Assert.Equal(1, (int)check.json["changed"]);
        Assert.True((bool)Pin(Session.Get("/v1/state").json, "Tin")["checked"]);

        Assert.Equal(1, (int)Session.Call(HttpMethod.Delete, "/v1/pins", tin).json["removed"]);
        Assert.Null(Pin(Session.Get("/v1/state").json, "Tin"));
        // Another player's pin is not the player's own to remove.
        Assert.Equal(0, (int)Session.Call(HttpMethod.Delete, "/v1/pins", "{\"type\":1,\"name\":\"Ragna's house\",\"x\":-300,\"z\":420}").json["removed"]);
    }

    [Fact]
    public void PinWritesAreOffByDefault()
    {
        using var session = new Session();
        var (status, json) = Session.Call(HttpMethod.Post, "/v1/pins", "{\"type\":3,\"name\":\"Tin\",\"x\":10,\"z\":-20}");
        Assert.Equal(403, status);
        Assert.Equal("pin-writes-off", (string)json["error"]);
    }

    [Fact]
    public void PinWritesRefuseBadRequestsBeforeTheGameSeesThem()
    {
        using var session = new Session("[Pins]\nAllowPinWrites = true\n");
        // A name of 4100 characters makes the body too large, and it is answered 413.
        var large = "{\"type\":3,\"name\":\"" + new string('a', 4100) + "\",\"x\":1,\"z\":1}";
        Assert.Equal(413, Session.Call(HttpMethod.Post, "/v1/pins", large).status);
        // Raw sends the POST with no Content-Length, which gives 411; the next lines show a
        // missing checked field gives 400 and a text/plain body gives 415.
        Assert.StartsWith("HTTP/1.1 411", Session.Raw("POST /v1/pins HTTP/1.1\r\nHost: 127.0.0.1:45892\r\nContent-Type: application/json\r\n\r\n"));
        Assert.Equal(400, Session.Call(HttpMethod.Post, "/v1/pins/checked", "{\"type\":3,\"name\":\"Tin\",\"x\":1,\"z\":1}").status);
        Assert.StartsWith("HTTP/1.1 415", Session.Raw("POST /v1/pins HTTP/1.1\r\nHost: 127.0.0.1:45892\r\nContent-Type: text/plain\r\nContent-Length: 2\r\n\r\n{}"));
    }

    [Fact]
    public void TrackShowsAPingAndClearsItWithinRange()
    {
        using var session = new Session();
        // clearWithin sets how near the player must come to clear the ping. The following
        // Send(null) lets a frame run, so the world text exists before Do looks at it.
        var (status, json) = Session.Call(HttpMethod.Post, "/v1/track", "{\"x\":150,\"z\":-40,\"label\":\"Crypt\",\"clearWithin\":5}");
        Assert.Equal(200, status);
        Assert.True((bool)json["tracking"]);
        session.Send(null);
        session.Do(() =>
        {
            var ping = Chat.instance.WorldTexts.Single(text => text.m_talkerID == Track.SenderId);
            Assert.Equal("Crypt", ping.m_name);
            Assert.Equal("147 m", ping.m_text);
            // The ping stands 1.5 above the terrain height at the target's x and z, to three
            // decimal places.
            Assert.Equal(WorldGenerator.instance.GetHeight(150f, -40f) + 1.5f, ping.m_position.y, 3);
        });
        Assert.Equal("Crypt", (string)Session.Get("/v1/state").json["track"]["label"]);

        // This input puts the player 2 from the target, inside clearWithin 5. After that frame the
        // track is null, the text is gone, and DELETE has nothing left to clear.
        session.Send("move 150 -38");
        Assert.Equal(Newtonsoft.Json.Linq.JTokenType.Null, Session.Get("/v1/state").json["track"].Type);
        session.Do(() => Assert.Empty(Chat.instance.WorldTexts));
        Assert.False((bool)Session.Call(HttpMethod.Delete, "/v1/track", "").json["cleared"]);
    }

    [Fact]
    public void ShowOnMapKeySendsWhatThePlayerPointsAt()
    {
        using var session = new Session();
        using var stream = Session.Http.GetStreamAsync("/v1/stream").Result;
        var reader = new StreamReader(stream);
        // The opening snapshot is skipped. Hovering the Ghoul and then pressing J, the focusKey
        // the state reported, makes the stream send a focus event.
        reader.ReadLine();
        session.Send("hover Ghoul");
        session.Send("J");
        string line;
        while ((line = reader.ReadLine()) != "event: focus") Assert.NotNull(line);
        var focus = Newtonsoft.Json.Linq.JObject.Parse(reader.ReadLine().Substring(6));
        Assert.Equal("creature", (string)focus["kind"]);
        Assert.Equal("Ghoul", (string)focus["prefab"]);
    }

    /// <summary>
    /// Gives null when no pin has that name, which the removal check relies on.
    /// </summary>
    private static Newtonsoft.Json.Linq.JToken Pin(Newtonsoft.Json.Linq.JObject state, string name) =>
        state["pins"].FirstOrDefault(pin => (string)pin["name"] == name);
}
