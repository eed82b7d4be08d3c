/*
 * Serves a small HTTP/1.1 API on the loopback interface, with one thread per connection and one
 * request per connection. Game-thread code pushes state in through Publish and PublishFocus. Each
 * bumps a revision under a shared lock and wakes waiting readers, and the /v1/state long poll and
 * the /v1/stream event stream block on that lock until a revision moves. Requests that need the
 * game world are wrapped in request or command objects, queued, taken through the TryTake methods
 * and awaited here with a timeout. Start must run before anything is served, and Stop wakes every
 * waiter so its thread can end.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace LiveSeedMap
{
    /// <summary>
    /// The loopback HTTP API: live state, fog, nearby objects, structures and portals
    /// for reading, and pin and tracking writes when the config allows them.
    /// </summary>
    public sealed class LiveServer
    {
        /// <summary>
        /// The request line and headers are read byte by byte until the blank line; a head that
        /// reaches this size first is dropped with no response.
        /// </summary>
        const int MaxHeaderBytes = 16 * 1024;
        /// <summary>
        /// Largest body kept for parsing; ReadBody leaves Body null above it, which the write
        /// handlers answer with 413.
        /// </summary>
        const int MaxBodyBytes = 4 * 1024;
        /// <summary>
        /// The largest request body still read off the wire. A body above
        /// <see cref="MaxBodyBytes"/> and up to this size is read and discarded; a larger
        /// one closes the connection.
        /// </summary>
        const int MaxDiscardBytes = 64 * 1024;
        /// <summary>
        /// How long a handler waits for Done before answering 503, used for the explored and nearby
        /// reads as well as the writes.
        /// </summary>
        const int WriteTimeoutMs = 5000;

        readonly int port;
        readonly HashSet<string> origins;
        readonly ManualLogSource log;
        TcpListener listener;
        volatile bool running;
        /// <summary>
        /// Incremented under gate by each Publish; waiters compare it with the value they last saw.
        /// focus and focusRevision play the same role for PublishFocus.
        /// </summary>
        long revision;
        string focus;
        long focusRevision;
        /// <summary>
        /// Count of /v1/state and /v1/stream requests in progress, changed only with Interlocked
        /// and read through HasClients.
        /// </summary>
        int clients;

        /// <summary>
        /// Guards latest, revision, focus and focusRevision, and is the monitor that Wait and
        /// PulseAll use to wake long polls and streams.
        /// </summary>
        readonly object gate = new object();
        /// <summary>
        /// Starts as an empty snapshot, but readers only take latest after revision has moved past
        /// the value they saw on arrival.
        /// </summary>
        Snapshot latest = new Snapshot();

        /// <summary>Pin writes, handed to the game thread and answered there.</summary>
        readonly ConcurrentQueue<PinCommand> commands = new ConcurrentQueue<PinCommand>();

        /// <summary>The fog bitmask, captured on the game thread and answered here.</summary>
        readonly ConcurrentQueue<ExploredRequest> exploredRequests = new ConcurrentQueue<ExploredRequest>();

        /// <summary>What the player can see, gathered on the game thread and answered here.</summary>
        readonly ConcurrentQueue<NearbyRequest> nearbyRequests = new ConcurrentQueue<NearbyRequest>();

        /// <summary>Track commands, handed to the game thread and answered there.</summary>
        readonly ConcurrentQueue<TrackCommand> trackCommands = new ConcurrentQueue<TrackCommand>();

        /// <summary>Nothing is written unless the config asks for it.</summary>
        public Func<bool> PinWritesAllowed = () => false;

        /// <summary>The teleporters, gathered on the game thread; null while no world is loaded.</summary>
        public Func<string> PortalsJson = () => null;

        /// <summary>Structures, gathered on the game thread; null while no world is loaded.</summary>
        public Func<string> BuildingsJson = () => null;

        /// <summary>Nothing is written unless the config asks for it.</summary>
        public Func<bool> TrackingAllowed = () => false;

        public LiveServer(int port, IEnumerable<string> origins, ManualLogSource log)
        {
            this.port = port;
            // Entries are trimmed, stripped of trailing slashes and compared without case, so a
            // configured origin written with a trailing slash still matches the Origin header;
            // blank entries are dropped.
            this.origins = new HashSet<string>(
                origins.Select(o => o.Trim().TrimEnd('/')).Where(o => o.Length > 0),
                StringComparer.OrdinalIgnoreCase);
            this.log = log;
        }

        /// <summary>
        /// True while at least one /v1/state or /v1/stream request is being served.
        /// </summary>
        public bool HasClients => Volatile.Read(ref clients) > 0;

        public void Start()
        {
            // Bound to the loopback address only, so other machines cannot connect; Start throws
            // if the port is already taken.
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            running = true;
            // A background thread does not keep the process alive when the game exits.
            new Thread(Accept) { IsBackground = true, Name = "LiveSeedMap accept" }.Start();
            log.LogInfo($"Listening on http://127.0.0.1:{port}");
        }

        public void Stop()
        {
            // Order matters: running goes false before the listener stops, so the accept loop
            // treats the resulting exception as shutdown rather than retrying, and PulseAll then
            // wakes every waiting long poll and stream so each sees running false and returns.
            running = false;
            listener?.Stop();
            lock (gate) Monitor.PulseAll(gate);
        }

        public void Publish(Snapshot snapshot)
        {
            lock (gate)
            {
                // Swapping the reference is enough, because readers copy latest inside the lock;
                // the revision bump is what makes waiters notice.
                latest = snapshot;
                revision++;
                Monitor.PulseAll(gate);
            }
        }

        public void PublishFocus(FocusTarget target)
        {
            // Serialised before taking the lock so the lock is held only for the swap.
            var payload = Json.Focus(target);
            lock (gate)
            {
                focus = payload;
                focusRevision++;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Non-blocking; each returns false once its queue is empty, so a caller can drain a queue
        /// with a loop.
        /// </summary>
        public bool TryTakeCommand(out PinCommand command) => commands.TryDequeue(out command);

        public bool TryTakeExplored(out ExploredRequest request) => exploredRequests.TryDequeue(out request);

        public bool TryTakeNearby(out NearbyRequest request) => nearbyRequests.TryDequeue(out request);

        public bool TryTakeTrack(out TrackCommand command) => trackCommands.TryDequeue(out command);

        void Accept()
        {
            while (running)
            {
                TcpClient client;
                // Blocks until a connection arrives; after Stop the call throws, and the running
                // flag decides whether to retry or leave.
                try { client = listener.AcceptTcpClient(); }
                catch (SocketException) { if (running) continue; break; }
                catch (ObjectDisposedException) { break; }

                // Each connection gets its own thread, because /v1/state and /v1/stream can block
                // for a long time waiting for a publish.
                new Thread(() => Serve(client)) { IsBackground = true, Name = "LiveSeedMap client" }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            using (client)
            {
                try
                {
                    // Disables Nagle's algorithm so small event-stream frames go out at once.
                    client.NoDelay = true;
                    var stream = client.GetStream();
                    var request = Request.Read(stream);
                    // A null head means the connection ended, the request line was malformed or
                    // the head passed MaxHeaderBytes; a false ReadBody means a bad, oversized or
                    // truncated body. Both close without a response.
                    if (request == null || !request.ReadBody(stream)) return;
                    // One request per connection; the exceptions below cover a client that
                    // disconnects mid-response, and the using block closes the socket in every
                    // case.
                    Respond(stream, request);
                }
                catch (IOException) { }
                catch (SocketException) { }
                catch (ObjectDisposedException) { }
            }
        }

        void Respond(Stream stream, Request request)
        {
            request.Headers.TryGetValue("origin", out var origin);
            request.Headers.TryGetValue("host", out var host);

            // Host must match one of these two strings exactly and case-sensitively, so a missing
            // Host is refused; a request without Origin passes, while any Origin present must be
            // in the configured set.
            bool ourHost = host == $"127.0.0.1:{port}" || host == $"localhost:{port}";
            // These checks run before routing, so every path, OPTIONS included, gets a plain 403
            // that carries no CORS header.
            if (!ourHost || (origin != null && !origins.Contains(origin)))
            {
                Write(stream, "403 Forbidden", null, "text/plain", "Forbidden");
                return;
            }

            // Preflights are answered the same way on every path, echoing the origin already
            // checked above; browsers may cache the answer for 600 seconds.
            if (request.Method == "OPTIONS")
            {
                Write(stream, "204 No Content", origin, null, null,
                    "Access-Control-Allow-Methods: GET, POST, DELETE\r\n" +
                    "Access-Control-Allow-Headers: Content-Type\r\n" +
                    "Access-Control-Allow-Private-Network: true\r\n" +
                    "Access-Control-Max-Age: 600\r\n");
                return;
            }

            // Writes are routed before the read routes, and each handler applies its own config
            // check first.
            if ((request.Path == "/v1/pins"
                    && (request.Method == "POST" || request.Method == "DELETE"))
                || (request.Path == "/v1/pins/checked" && request.Method == "POST"))
            {
                PinWrite(stream, request, origin);
                return;
            }

            if (request.Path == "/v1/track" && (request.Method == "POST" || request.Method == "DELETE"))
            {
                TrackWrite(stream, request, origin);
                return;
            }

            // Infinity unless the query carried a valid non-negative range; it is passed on to the
            // state, stream and nearby handlers.
            float range = request.Range;

            if (request.Method == "GET" && request.Path == "/v1/state")
            {
                // Counted as a client for as long as it waits, which lasts until the next Publish
                // or Stop.
                Interlocked.Increment(ref clients);
                try
                {
                    long seen;
                    // Taking the current revision means the reply is the next snapshot published
                    // after the request arrived, not the one already held; a null from Next means
                    // Stop ran, and the connection closes without a body.
                    lock (gate) seen = revision;
                    var snapshot = Next(ref seen);
                    if (snapshot != null)
                        Write(stream, "200 OK", origin, "application/json", Json.Write(snapshot, range));
                }
                finally { Interlocked.Decrement(ref clients); }
                return;
            }

            if (request.Method == "GET" && request.Path == "/v1/stream")
            {
                Stream(stream, origin, range);
                return;
            }

            if (request.Method == "GET" && request.Path == "/v1/explored")
            {
                ExploredRead(stream, origin);
                return;
            }

            if (request.Method == "GET" && request.Path == "/v1/nearby")
            {
                NearbyRead(stream, origin, range);
                return;
            }

            if (request.Method == "GET" && request.Path == "/v1/buildings")
            {
                // These delegates are called on this connection's thread and hand back ready JSON,
                // or null for a 409.
                var buildingsJson = BuildingsJson();
                if (buildingsJson == null)
                    Write(stream, "409 Conflict", origin, "application/json",
                        Json.Error("no-world", "No world is loaded."));
                else
                    Write(stream, "200 OK", origin, "application/json", buildingsJson);
                return;
            }

            if (request.Method == "GET" && request.Path == "/v1/portals")
            {
                var portalsJson = PortalsJson();
                if (portalsJson == null)
                    Write(stream, "409 Conflict", origin, "application/json",
                        Json.Error("no-world", "No world is loaded."));
                else
                    Write(stream, "200 OK", origin, "application/json", portalsJson);
                return;
            }

            // Unknown paths and wrong methods on known paths both end here, e.g. GET /v1/pins
            // gives 404.
            Write(stream, "404 Not Found", origin, "text/plain", "Not found");
        }

        void Stream(Stream stream, string origin, float range)
        {
            const string head =
                "HTTP/1.1 200 OK\r\n" +
                "Content-Type: text/event-stream\r\n" +
                "Cache-Control: no-store\r\n" +
                "Connection: keep-alive\r\n";
            // No Content-Length is sent, so the body runs until either side closes; each event
            // below is a frame ended by a blank line.
            var headBytes = Encoding.ASCII.GetBytes(head + Cors(origin) + "\r\n");
            stream.Write(headBytes, 0, headBytes.Length);
            stream.Flush();

            Interlocked.Increment(ref clients);
            try
            {
                // Starting from the current revisions means the first frame goes out on the next
                // publish, not immediately.
                long seen, focusSeen;
                lock (gate)
                {
                    seen = revision;
                    focusSeen = focusRevision;
                }

                while (true)
                {
                    string focus;
                    Snapshot snapshot = null;
                    lock (gate)
                    {
                        // Sleeps until a snapshot publish, a focus publish or Stop; the loop
                        // guards against wakeups where nothing changed for this stream.
                        while (running && revision == seen && focusRevision == focusSeen)
                            Monitor.Wait(gate);
                        if (!running) break;
                        // When both changed, the focus event goes first; revision still differs
                        // from seen, so the next pass sends the snapshot without waiting.
                        // Publishes between two passes collapse into one frame, e.g. revisions 5,
                        // 6 and 7 published while a frame is being written yield one frame for 7.
                        if (focusRevision != focusSeen)
                        {
                            focusSeen = focusRevision;
                            // Reads the field, not the local of the same name; focus frames carry
                            // an event name, which the unnamed state frames lack.
                            focus = "event: focus\ndata: " + this.focus + "\n\n";
                        }
                        else
                        {
                            seen = revision;
                            snapshot = latest;
                            focus = null;
                        }
                    }
                    // Frames are written outside the lock so a slow client cannot hold up
                    // publishers; a failed write throws out of the loop and Serve's handlers end
                    // the connection.
                    var frame = Encoding.UTF8.GetBytes(
                        focus ?? "data: " + Json.Write(snapshot, range) + "\n\n");
                    stream.Write(frame, 0, frame.Length);
                    stream.Flush();
                }
            }
            finally { Interlocked.Decrement(ref clients); }
        }

        /// <summary>
        /// Validate, queue for the game thread, wait for the answer.
        /// </summary>
        void PinWrite(Stream stream, Request request, string origin)
        {
            // The checks run in a fixed order, so a request failing several gets the first: 403
            // when disabled, then 415, 411, 413, and finally 400 from parsing.
            if (!PinWritesAllowed())
            {
                Write(stream, "403 Forbidden", origin, "application/json",
                    Json.Error("pin-writes-off",
                        "Pin writes are off in this game. Set AllowPinWrites = true in "
                        + "BepInEx/config/wiki.jalvivex.liveseedmap.cfg to let the seed map change your pins."));
                return;
            }

            request.Headers.TryGetValue("content-type", out var contentType);
            // Only the media type before any parameters counts, in any letter case, so
            // application/json; charset=utf-8 passes.
            bool isJson = contentType != null
                && contentType.Split(';')[0].Trim().Equals(
                    "application/json", StringComparison.OrdinalIgnoreCase);
            if (!isJson)
            {
                Write(stream, "415 Unsupported Media Type", origin, "application/json",
                    Json.Error("unsupported-media", "Send the pin as application/json."));
                return;
            }

            // Length stays -1 when no Content-Length header came; a body above MaxBodyBytes was
            // read and discarded, leaving Body null.
            if (request.Length < 0)
            {
                Write(stream, "411 Length Required", origin, "application/json",
                    Json.Error("length-required", "Content-Length is required."));
                return;
            }

            if (request.Body == null)
            {
                Write(stream, "413 Payload Too Large", origin, "application/json",
                    Json.Error("too-large", $"A pin is at most {MaxBodyBytes} bytes."));
                return;
            }

            // DELETE on /v1/pins removes, POST on /v1/pins/checked sets the checked flag, and POST
            // on /v1/pins adds.
            var action = request.Method == "DELETE" ? PinCommand.Kind.Remove
                : request.Path == "/v1/pins/checked" ? PinCommand.Kind.Check
                : PinCommand.Kind.Add;

            var body = Encoding.UTF8.GetString(request.Body);
            var args = PinArgs.Parse(body, out var problem);
            // Bad input gets a 400 here without being queued; a Check also needs a checked value,
            // and the fallback message covers that case, since Parse then reports no problem.
            if (args == null || (action == PinCommand.Kind.Check && args.Checked == null))
            {
                Write(stream, "400 Bad Request", origin, "application/json",
                    problem ?? Json.Error("bad-request", "\"checked\" must be true or false."));
                return;
            }

            // The queued command carries the raw body text rather than the parsed PinArgs.
            var command = new PinCommand { Action = action, Body = body };
            commands.Enqueue(command);

            // Blocks this connection's thread until Done is set or five seconds pass.
            if (!command.Done.Wait(WriteTimeoutMs))
            {
                // The game thread did not answer in time: mark the command as given up.
                command.Abandoned = true;
                // The command stays in the queue; Abandoned records that this request has already
                // been answered with 503.
                Write(stream, "503 Service Unavailable", origin, "application/json",
                    Json.Error("busy", "The game did not answer in time; try again."));
                return;
            }

            // Status starts at 500, so a command marked Done without a status lands in the last
            // branch, as does any code not listed.
            var status = command.Status == 200 ? "200 OK"
                : command.Status == 400 ? "400 Bad Request"
                : command.Status == 409 ? "409 Conflict"
                : "500 Internal Server Error";
            Write(stream, status, origin, "application/json", command.Response);
        }

        /// <summary>The same route as a pin write: queued for the game thread, answered there.</summary>
        void TrackWrite(Stream stream, Request request, string origin)
        {
            if (!TrackingAllowed())
            {
                Write(stream, "403 Forbidden", origin, "application/json",
                    Json.Error("tracking-off",
                        "Tracking is off in this game. Set AllowTracking = true in "
                        + "BepInEx/config/wiki.jalvivex.liveseedmap.cfg to let the seed map show a target in the game."));
                return;
            }

            // A DELETE queues this command with Target left null and skips every body check.
            var command = new TrackCommand();
            if (request.Method == "POST")
            {
                // A DELETE clears the target and needs no body.
                request.Headers.TryGetValue("content-type", out var contentType);
                bool isJson = contentType != null
                    && contentType.Split(';')[0].Trim().Equals(
                        "application/json", StringComparison.OrdinalIgnoreCase);
                if (!isJson)
                {
                    Write(stream, "415 Unsupported Media Type", origin, "application/json",
                        Json.Error("unsupported-media", "Send the target as application/json."));
                    return;
                }

                if (request.Length < 0)
                {
                    Write(stream, "411 Length Required", origin, "application/json",
                        Json.Error("length-required", "Content-Length is required."));
                    return;
                }

                if (request.Body == null)
                {
                    Write(stream, "413 Payload Too Large", origin, "application/json",
                        Json.Error("too-large", $"A target is at most {MaxBodyBytes} bytes."));
                    return;
                }

                command.Target = TrackArgs.Parse(
                    Encoding.UTF8.GetString(request.Body), out var problem);
                if (command.Target == null)
                {
                    Write(stream, "400 Bad Request", origin, "application/json", problem);
                    return;
                }
            }

            trackCommands.Enqueue(command);
            if (!command.Done.Wait(WriteTimeoutMs))
            {
                command.Abandoned = true;
                Write(stream, "503 Service Unavailable", origin, "application/json",
                    Json.Error("busy", "The game did not answer in time; try again."));
                return;
            }

            var status = command.Status == 200 ? "200 OK"
                : command.Status == 409 ? "409 Conflict"
                : "500 Internal Server Error";
            Write(stream, status, origin, "application/json", command.Response);
        }

        void ExploredRead(Stream stream, string origin)
        {
            // No config check gates this read; it is queued and waited on like a write.
            var command = new ExploredRequest();
            exploredRequests.Enqueue(command);
            if (!command.Done.Wait(WriteTimeoutMs))
            {
                command.Abandoned = true;
                Write(stream, "503 Service Unavailable", origin, "application/json",
                    Json.Error("busy", "The game did not answer in time; try again."));
                return;
            }

            // Done was set but Planes stayed null, which is reported as no world being loaded.
            if (command.Planes == null)
            {
                Write(stream, "409 Conflict", origin, "application/json",
                    Json.Error("no-world", "No world is loaded."));
                return;
            }

            Write(stream, "200 OK", origin, "application/json", Json.Explored(command.Planes));
        }

        void NearbyRead(Stream stream, string origin, float range)
        {
            var command = new NearbyRequest { Range = range };
            nearbyRequests.Enqueue(command);
            if (!command.Done.Wait(WriteTimeoutMs))
            {
                command.Abandoned = true;
                Write(stream, "503 Service Unavailable", origin, "application/json",
                    Json.Error("busy", "The game did not answer in time; try again."));
                return;
            }

            // A null Json after Done is reported as no character in a world.
            if (command.Json == null)
            {
                Write(stream, "409 Conflict", origin, "application/json",
                    Json.Error("no-player", "No character is in a world."));
                return;
            }

            Write(stream, "200 OK", origin, "application/json", command.Json);
        }

        Snapshot Next(ref long seen)
        {
            // Same wait as the stream loop: only a change of revision or Stop ends it.
            lock (gate)
            {
                while (running && revision == seen) Monitor.Wait(gate);
                if (!running) return null;
                seen = revision;
                return latest;
            }
        }

        /// <summary>
        /// The origin is echoed only after Respond has checked it; Vary marks the reply as
        /// depending on Origin for caches.
        /// </summary>
        static string Cors(string origin) => origin == null ? ""
            : $"Access-Control-Allow-Origin: {origin}\r\nVary: Origin\r\n";

        static void Write(Stream stream, string status, string origin,
            string type, string body, string extra = "")
        {
            // Content-Length counts UTF-8 bytes, not characters, e.g. a body of "é" is one
            // character and two bytes.
            var payload = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            // Connection: close matches Serve handling a single request per connection;
            // Cache-Control is only added when there is a content type.
            var head =
                $"HTTP/1.1 {status}\r\n" +
                Cors(origin) +
                extra +
                (type == null ? "" : $"Content-Type: {type}; charset=utf-8\r\nCache-Control: no-store\r\n") +
                $"Content-Length: {payload.Length}\r\n" +
                "Connection: close\r\n\r\n";
            var bytes = Encoding.ASCII.GetBytes(head);
            stream.Write(bytes, 0, bytes.Length);
            stream.Write(payload, 0, payload.Length);
            stream.Flush();
        }

        sealed class Request
        {
            public string Method;
            public string Path;
            /// <summary>
            /// Infinity stands for no range given; Nearby.Read then uses its default reach.
            /// </summary>
            public float Range = float.PositiveInfinity;
            public readonly Dictionary<string, string> Headers = new Dictionary<string, string>();
            /// <summary>
            /// -1 until ReadBody parses a Content-Length, which is how the write handlers tell a
            /// missing header from an empty body.
            /// </summary>
            public int Length = -1;
            /// <summary>
            /// Empty, not null, when no body was declared; null is kept for a body that was too
            /// large.
            /// </summary>
            public byte[] Body = new byte[0];

            /// <summary>
            /// Read the body off the wire for every request that declares one, so it
            /// cannot be mistaken for the next request. A body above
            /// <see cref="MaxBodyBytes"/> is read and dropped, leaving <see cref="Body"/> null.
            /// </summary>
            public bool ReadBody(Stream stream)
            {
                if (!Headers.TryGetValue("content-length", out var raw)) return true;
                // NumberStyles.None refuses signs and separators, so "-1" or "1,000" closes the
                // connection.
                if (!int.TryParse(raw, NumberStyles.None, CultureInfo.InvariantCulture, out Length)
                    || Length > MaxDiscardBytes) return false;   // unparseable or too long: close

                // A zero read before the declared length is reached means the client hung up, and
                // the connection is closed.
                var data = new byte[Length];
                int got = 0;
                while (got < Length)
                {
                    int n = stream.Read(data, got, Length - got);
                    if (n == 0) return false;
                    got += n;
                }
                // Example: Content-Length 5000 is read in full and Body becomes null, giving 413;
                // 70000 was refused above without reading.
                Body = Length <= MaxBodyBytes ? data : null;
                return true;
            }

            public static Request Read(Stream stream)
            {
                var head = new List<byte>();
                var one = new byte[1];
                // One byte at a time, so nothing past the blank line is consumed and the body
                // stays in the stream for ReadBody.
                while (!EndsWithBlankLine(head))
                {
                    // The size check comes after the end test, so a head of exactly MaxHeaderBytes
                    // that already ends the headers is still accepted.
                    if (head.Count >= MaxHeaderBytes) return null;
                    if (stream.Read(one, 0, 1) == 0) return null;
                    head.Add(one[0]);
                }

                // ASCII decoding turns any non-ASCII byte into '?'.
                var lines = Encoding.ASCII.GetString(head.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
                // Only the method and target are used; the HTTP version is ignored.
                var requestLine = lines[0].Split(' ');
                if (requestLine.Length < 2) return null;

                // Split at the first '?' only; the path keeps its percent-escapes, since only the
                // range value is unescaped.
                var parts = requestLine[1].Split(new[] { '?' }, 2);
                var request = new Request { Method = requestLine[0], Path = parts[0] };
                if (parts.Length == 2)
                {
                    foreach (var pair in parts[1].Split('&'))
                    {
                        var kv = pair.Split(new[] { '=' }, 2);
                        // A negative or unparseable value, or NaN, is ignored; with repeated range
                        // keys the last valid one wins, e.g. ?range=120&range=-5 gives 120.
                        if (kv.Length == 2 && kv[0] == "range"
                            && float.TryParse(Uri.UnescapeDataString(kv[1]),
                                NumberStyles.Float, CultureInfo.InvariantCulture, out var r)
                            && r >= 0)
                            request.Range = r;
                    }
                }

                foreach (var line in lines.Skip(1))
                {
                    int colon = line.IndexOf(':');
                    // Names are lower-cased so lookups such as "content-length" match any casing;
                    // a repeated header keeps its last value, and lines with nothing before the
                    // colon are skipped.
                    if (colon > 0)
                        request.Headers[line.Substring(0, colon).Trim().ToLowerInvariant()]
                            = line.Substring(colon + 1).Trim();
                }
                return request;
            }

            /// <summary>
            /// 13 and 10 are CR and LF: the head ends at the first CRLF CRLF.
            /// </summary>
            static bool EndsWithBlankLine(List<byte> b) =>
                b.Count >= 4 && b[b.Count - 4] == 13 && b[b.Count - 3] == 10
                && b[b.Count - 2] == 13 && b[b.Count - 1] == 10;
        }
    }

    /// <summary>The fog bitmask planes of the loaded world.</summary>
    public sealed class ExploredPlanes
    {
        public int Size;
        public int Version;
        public byte[] Explored;
        public byte[] Others;
    }

    /// <summary>
    /// The fog bitmask, taken on the game thread.
    /// </summary>
    public sealed class ExploredRequest
    {
        public ExploredPlanes Planes;
        public volatile bool Abandoned;
        /// <summary>
        /// Starts unsignalled; the waiting handler blocks on it until it is set.
        /// </summary>
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
    }

    /// <summary>What the player can see, taken on the game thread: it holds references into a scene.</summary>
    public sealed class NearbyRequest
    {
        /// <summary>
        /// The range parsed from the query, infinity when none was given.
        /// </summary>
        public float Range;
        public string Json;
        public volatile bool Abandoned;
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
    }

    /// <summary>A validated pin write, handed to the game thread and answered there.</summary>
    public sealed class PinCommand
    {
        public enum Kind { Add, Remove, Check }

        public Kind Action;
        public string Body;
        /// <summary>
        /// Volatile because it is set on a connection thread after a timeout and may be read on
        /// another thread.
        /// </summary>
        public volatile bool Abandoned;
        /// <summary>
        /// Status and Response stay a 500 with an empty body unless they are filled in before Done
        /// is set.
        /// </summary>
        public int Status = 500;
        public string Response = "";
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim(false);
    }

    /// <summary>
    /// A pin write's body, validated: the pin types that may be written and the
    /// bounds on name and position.
    /// </summary>
    public sealed class PinArgs
    {
        /// <summary>
        /// Type numbers that Parse accepts; any other is refused with pin-type.
        /// </summary>
        public static readonly int[] Placeable = { 0, 1, 2, 3, 6 };
        public const int MaxName = 64;
        /// <summary>
        /// Bound on the absolute value of x and z, applied in Coordinate.
        /// </summary>
        public const float MaxCoordinate = 10500f;

        public int Type;
        public string Name;
        public float X;
        public float Z;
        public bool? Checked;

        /// <summary>Null, with a reason in <paramref name="problem"/>, when the body is not a pin.</summary>
        public static PinArgs Parse(string body, out string problem)
        {
            problem = null;
            JObject json;
            try { json = JObject.Parse(body ?? ""); }
            catch (Exception) { problem = Json.Error("bad-request", "The body is not a JSON object."); return null; }

            // Only an integer token passes, so 1.0 or "1" is refused.
            if (json["type"] == null || json["type"].Type != JTokenType.Integer)
            {
                problem = Json.Error("bad-request", "\"type\" must be a whole number.");
                return null;
            }
            long type = json["type"].Value<long>();
            // The range test runs before the int cast so a huge value cannot wrap, e.g. 4294967296
            // would cast to 0, a placeable type, without it.
            if (type < 0 || type > 64 || Array.IndexOf(Placeable, (int)type) < 0)
            {
                problem = Json.Error("pin-type",
                    "Only fire, house, hammer, dot and portal pins (types 0, 1, 2, 3, 6) can be written.");
                return null;
            }

            // A missing or null name means no text; anything but a string is refused.
            string name = "";
            var nameToken = json["name"];
            if (nameToken != null && nameToken.Type != JTokenType.Null)
            {
                if (nameToken.Type != JTokenType.String)
                {
                    problem = Json.Error("bad-request", "\"name\" must be a string.");
                    return null;
                }
                // Control characters are stripped before the length check, so a name of 64 letters
                // plus newlines passes as 64.
                name = new string(((string)nameToken).Where(c => !char.IsControl(c)).ToArray());
                if (name.Length > MaxName)
                {
                    problem = Json.Error("bad-request", $"\"name\" is longer than {MaxName} characters.");
                    return null;
                }
            }

            // Both axes are required; no y is read.
            if (!Coordinate(json["x"], out var x) || !Coordinate(json["z"], out var z))
            {
                problem = Json.Error("bad-request",
                    $"\"x\" and \"z\" must be numbers within {MaxCoordinate} m of the world centre.");
                return null;
            }

            // checked is not a pin's property: only POST .../pins/checked takes it,
            // and the endpoint determines whether it is required.
            bool? isChecked = null;
            var checkedToken = json["checked"];
            if (checkedToken != null && checkedToken.Type != JTokenType.Null)
            {
                if (checkedToken.Type != JTokenType.Boolean)
                {
                    problem = Json.Error("bad-request", "\"checked\" must be true or false.");
                    return null;
                }
                isChecked = (bool)checkedToken;
            }

            return new PinArgs { Type = (int)type, Name = name, X = x, Z = z, Checked = isChecked };
        }

        static bool Coordinate(JToken token, out float value)
        {
            value = 0;
            if (token == null || (token.Type != JTokenType.Integer && token.Type != JTokenType.Float)) return false;
            // Integers and floats both go through double so the bound and the NaN and infinity
            // checks apply to each, e.g. 10500.4 is refused and -10500 accepted.
            double d = (double)token;
            if (double.IsNaN(d) || double.IsInfinity(d) || Math.Abs(d) > MaxCoordinate) return false;
            // Narrowing to float can round a value; within 10500 the step is under a millimetre.
            value = (float)d;
            return true;
        }
    }
}
