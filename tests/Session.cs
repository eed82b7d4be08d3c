using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx;
using LiveSeedMap.Example;
using Newtonsoft.Json.Linq;

// The plug-in's port is fixed, so the tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace LiveSeedMap.Tests;

/// <summary>
/// The example host with its config in a folder of its own, its frames running on a thread of
/// their own; a test changes the world or sends a line of input between two frames.
/// </summary>
public sealed class Session : IDisposable
{
    public static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://127.0.0.1:45892"), Timeout = TimeSpan.FromSeconds(15) };

    public readonly string Config;
    private readonly bool ownConfig;
    private readonly ExampleHost host = new ExampleHost();
    private readonly ConcurrentQueue<(Func<string> step, ManualResetEventSlim done)> steps = new();
    private readonly Thread loop;
    private volatile bool running = true;

    /// <param name="settings">Lines of the .cfg file, written before the plug-in starts.</param>
    /// <param name="loaded">Run once the world is loaded, before its first frame.</param>
    public Session(string settings = null, string config = null, Action loaded = null)
    {
        ownConfig = config == null;
        Config = config ?? Directory.CreateTempSubdirectory("liveseedmap").FullName;
        if (settings != null) File.WriteAllText(Path.Combine(Config, Plugin.Guid + ".cfg"), settings);
        Paths.ConfigPath = Config;
        host.Start();
        loaded?.Invoke();
        loop = new Thread(() =>
        {
            while (running)
            {
                var has = steps.TryDequeue(out var step);
                host.Frame(has ? step.step() : null);
                if (has) step.done.Set();
                Thread.Sleep(5);
            }
        });
        loop.Start();
        // The plug-in reads the world in its first frame.
        Send(null);
    }

    /// <summary>A line of input, taken by the next frame.</summary>
    public void Send(string line) => Run(() => line);

    /// <summary>A change to the world, made on the frames' thread before the next frame.</summary>
    public void Do(Action change) => Run(() => { change(); return null; });

    /// <summary>Frames for this many seconds of the game's clock.</summary>
    public void Wait(float seconds)
    {
        for (float at = 0f; at < seconds; at += ExampleHost.FrameSeconds) Send(null);
    }

    public void Dispose()
    {
        running = false;
        loop.Join();
        host.Stop();
        if (ownConfig) Directory.Delete(Config, true);
    }

    public static (int status, JObject json) Get(string path)
    {
        var response = Http.GetAsync(path).Result;
        return ((int)response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
    }

    public static (int status, JObject json) Call(HttpMethod method, string path, string body)
    {
        var request = new HttpRequestMessage(method, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        var response = Http.SendAsync(request).Result;
        return ((int)response.StatusCode, JObject.Parse(response.Content.ReadAsStringAsync().Result));
    }

    /// <summary>A request written as it stands; the answer's status line.</summary>
    public static string Raw(string request)
    {
        using var client = new TcpClient("127.0.0.1", Plugin.Port);
        var stream = client.GetStream();
        var bytes = Encoding.ASCII.GetBytes(request);
        stream.Write(bytes, 0, bytes.Length);
        return new StreamReader(stream).ReadLine();
    }

    private void Run(Func<string> step)
    {
        var done = new ManualResetEventSlim();
        steps.Enqueue((step, done));
        if (!done.Wait(10000)) throw new TimeoutException("No frame ran.");
    }
}
