/*
 * Serves a small HTTP/JSON API on a loopback port and, while networking is on, a second HTTP
 * listener for other worlds plus UDP broadcast discovery on the local network, handing requests to
 * the host through the snapshot and command delegates. The constructor loads or creates the bearer
 * tokens, the world id and the saved paired worlds in the data directory, and Start then binds the
 * loopback listener and writes connection.json. Each accepted connection goes through Handle,
 * which parses one HTTP/1.x request by hand, authenticates the bearer token for its listener, and
 * dispatches by route. SetNetworking starts or stops the peer listener, the discovery threads and
 * a maintenance loop that polls paired worlds and pushes memory; an epoch counter lets threads
 * from an earlier enable cycle notice they are stale and exit. Peer data is guarded by peerLock,
 * worm tokens by agentLock, and networking transitions by networkLock.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace WormWorld
{
    /// <summary>
    /// Owns two TCP listeners, one UDP socket and several background threads; Dispose stops
    /// networking and the loopback listener, after which SetNetworking throws.
    /// </summary>
    public sealed class LocalServices : IDisposable
    {
        /// <summary>
        /// UDP port for discovery broadcasts; Bind skips it, which matters for the peer range
        /// 47841–47849 that contains it.
        /// </summary>
        public const int DiscoveryPort = 47842;
        /// <summary>
        /// Default request body limit of 65,536 bytes; only POST /peer/memory on the peer listener
        /// is allowed 512 KiB instead.
        /// </summary>
        const int MaxBody = 64 * 1024;
        readonly string dataDir;
        /// <summary>
        /// Returns the host's current world state; used for /api/state, for peer state and memory
        /// pushes, and as the source of the entitled worms in SyncAgentTokens.
        /// </summary>
        readonly Func<Dictionary<string, object>> snapshot;
        /// <summary>
        /// Runs a named host command with an argument dictionary and returns the reply object that
        /// is sent back as JSON.
        /// </summary>
        readonly Func<string, Dictionary<string, object>, Dictionary<string, object>> command;
        readonly object peerLock = new object();
        readonly object networkLock = new object();
        /// <summary>
        /// Known worlds keyed by the GUID in "D" format; both discovered and paired entries live
        /// here, capped at 32 by every code path that adds one.
        /// </summary>
        readonly Dictionary<string, Peer> peerMap = new Dictionary<string, Peer>();
        readonly object agentLock = new object();
        /// <summary>
        /// Per-worm bearer tokens keyed by worm id; agentMetadata always gets the same keys added
        /// and removed alongside it in SyncAgentTokens.
        /// </summary>
        readonly Dictionary<int, string> agentTokens = new Dictionary<int, string>();
        readonly Dictionary<int, Dictionary<string, object>> agentMetadata =
            new Dictionary<int, Dictionary<string, object>>();
        /// <summary>
        /// agentSyncSequence numbers each SyncAgentTokens call, and agentSyncApplied remembers the
        /// highest number already applied, so an older snapshot can never overwrite a newer one.
        /// </summary>
        long agentSyncSequence;
        long agentSyncApplied;
        /// <summary>
        /// Time of the last accepted memory push per sender world id, used for the 5-second rate
        /// limit and the 32-sender cap.
        /// </summary>
        readonly Dictionary<string, DateTime> memoryReceived = new Dictionary<string, DateTime>();
        /// <summary>
        /// At most 16 connections are handled at once; Listen closes further connections
        /// immediately without a reply.
        /// </summary>
        readonly SemaphoreSlim clients = new SemaphoreSlim(16, 16);
        TcpListener localListener, peerListener;
        UdpClient discovery;
        /// <summary>
        /// Both flags are read by background threads without taking a lock, hence volatile.
        /// </summary>
        volatile bool disposed;
        volatile bool networking;
        /// <summary>
        /// Bumped on every networking change; each thread started by an enable keeps the value it
        /// started with and stops once the two differ.
        /// </summary>
        int epoch;
        public string Endpoint { get; private set; }
        public string Token { get; private set; }
        public string AgentToken { get; private set; }
        public string PeerToken { get; private set; }
        public int PeerPort { get; private set; }
        public bool NetworkingEnabled { get { return networking; } }
        public string WorldId { get { return worldId; } }
        public List<Dictionary<string, object>> Peers { get { return GetPeers(); } }
        string worldId;

        /// <summary>
        /// The order matters: the directory must exist before tokens and the id are written, and
        /// LoadPeers runs last because it drops any saved entry whose id equals worldId.
        /// </summary>
        public LocalServices(string directory, Func<Dictionary<string, object>> getSnapshot,
            Func<string, Dictionary<string, object>, Dictionary<string, object>> executeCommand)
        {
            dataDir = Path.GetFullPath(directory);
            snapshot = getSnapshot;
            command = executeCommand;
            Directory.CreateDirectory(dataDir);
            Token = LoadToken("api-token.txt");
            AgentToken = LoadToken("aital-api-token.txt");
            PeerToken = LoadToken("peer-token.txt");
            string idFile = Path.Combine(dataDir, "world-id.txt");
            worldId = File.Exists(idFile) ? File.ReadAllText(idFile).Trim() : "";
            Guid existing;
            // A missing, empty or non-GUID world-id.txt is replaced by a new random GUID, so the
            // id stays stable across restarts once written.
            if (!Guid.TryParse(worldId, out existing)) {
                worldId = Guid.NewGuid().ToString("D");
                File.WriteAllText(idFile, worldId, Encoding.UTF8);
            }
            LoadPeers();
        }

        /// <summary>
        /// Returns the token stored in a file under dataDir, or creates one. Content of any length
        /// other than 43 after trimming is replaced: 32 random bytes give 44 Base64 characters
        /// ending in one '=', and trimming it and swapping '+' and '/' for '-' and '_' leaves a
        /// 43-character URL-safe token. The file name may include a subfolder, as SyncAgentTokens
        /// passes "agent-tokens/&lt;id&gt;.txt".
        /// </summary>
        string LoadToken(string file)
        {
            string path = Path.Combine(dataDir, file);
            string token = File.Exists(path) ? File.ReadAllText(path).Trim() : "";
            if (token.Length != 43) {
                byte[] random = new byte[32];
                using (RandomNumberGenerator generator = RandomNumberGenerator.Create()) generator.GetBytes(random);
                token = Convert.ToBase64String(random).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                File.WriteAllText(path, token, Encoding.UTF8);
            }
            return token;
        }

        public void Start()
        {
            // A second call does nothing once the loopback listener exists.
            if (localListener != null) return;
            localListener = Bind(IPAddress.Loopback, 47831, 47839);
            int port = ((IPEndPoint)localListener.LocalEndpoint).Port;
            Endpoint = "http://127.0.0.1:" + port;
            // Syncs the per-worm tokens before connection.json is written, so their files exist
            // when a client reads it.
            SyncAgentTokens();
            // connection.json holds the endpoint and the paths of the token files, not the tokens
            // themselves.
            File.WriteAllText(Path.Combine(dataDir, "connection.json"), Json(new Dictionary<string, object> {
                {"endpoint", Endpoint},
                {"tokenFile", Path.Combine(dataDir, "api-token.txt")},
                {"agentTokenFile", Path.Combine(dataDir, "aital-api-token.txt")},
                {"worldId", worldId},
                {"name", "Өйдөөх чиэрбэ"}
            }), Encoding.UTF8);
            Listen(localListener, false);
        }

        /// <summary>
        /// Tries each port from first to last in turn with a backlog of 32 and returns the first
        /// listener that starts; a SocketException (usually a port in use) stops that listener and
        /// moves on. If every port fails it throws an IOException whose message is shown to the
        /// user.
        /// </summary>
        static TcpListener Bind(IPAddress address, int first, int last)
        {
            for (int port = first; port <= last; port++) {
                if (port == DiscoveryPort) continue;
                TcpListener listener = new TcpListener(address, port);
                try {
                    listener.Start(32);
                    return listener;
                } catch (SocketException) {
                    listener.Stop();
                }
            }
            throw new IOException("Все порты приложения заняты. Закройте лишние экземпляры и повторите.");
        }

        /// <summary>
        /// Runs the accept loop on its own background thread; for the peer listener the loop also
        /// ends when networking goes off. Stopping the listener makes AcceptTcpClient throw, and
        /// any of the three caught exceptions ends the loop, which is how SetNetworkingCore and
        /// Dispose end these threads.
        /// </summary>
        void Listen(TcpListener listener, bool peer)
        {
            new Thread(() => {
                while (!disposed && (peer ? networking : true)) {
                    TcpClient accepted = null;
                    try {
                        accepted = listener.AcceptTcpClient();
                        // Wait(0) never blocks: with 16 handlers busy, the new connection is
                        // closed at once.
                        if (!clients.Wait(0)) { accepted.Close(); continue; }
                        TcpClient client = accepted;
                        ThreadPool.QueueUserWorkItem(s => {
                            // The finally both closes the socket and returns the semaphore slot,
                            // even when Handle throws.
                            try { Handle(client, peer); } finally { client.Close(); clients.Release(); }
                        });
                    } catch (SocketException) { break; }
                    catch (ObjectDisposedException) { break; }
                    catch (InvalidOperationException) { break; }
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Serves exactly one request per connection and always closes it. Reads and writes time
        /// out after 4 seconds each, and the watchdog timer closes the client after 12 seconds
        /// whatever stage the request is in, which makes any pending read throw into the catch
        /// blocks below.
        /// </summary>
        void Handle(TcpClient client, bool peer)
        {
            client.ReceiveTimeout = 4000; client.SendTimeout = 4000;
            using (Timer watchdog = new Timer(delegate { try { client.Close(); } catch { } }, null, 12000, Timeout.Infinite))
            using (NetworkStream stream = client.GetStream()) {
                try {
                    byte[] raw = new byte[16384];
                    int count = 0;
                    // Reads one byte at a time so nothing past the blank line that ends the
                    // headers is consumed; the body is then read separately from the same stream.
                    while (count < raw.Length) {
                        int byteRead = stream.ReadByte();
                        if (byteRead < 0) return;
                        raw[count++] = (byte)byteRead;
                        if (count >= 4 && raw[count-4]==13 && raw[count-3]==10 && raw[count-2]==13 && raw[count-1]==10) break;
                    }
                    // A header block that uses all 16,384 bytes of the buffer gets 431.
                    if (count == raw.Length) { Reply(stream, 431, Error("headers_too_large")); return; }
                    // The trailing CRLFCRLF leaves two empty strings at the end of the array; the
                    // loop below skips empty lines.
                    string[] lines = Encoding.ASCII.GetString(raw, 0, count).Split(new[] { "\r\n" }, StringSplitOptions.None);
                    string[] start = lines[0].Split(' ');
                    // The request line must be exactly method, target and version separated by
                    // single spaces, for example "POST /api/command HTTP/1.1".
                    if (start.Length != 3 || (start[2] != "HTTP/1.1" && start[2] != "HTTP/1.0")) { Reply(stream, 400, Error("bad_request")); return; }
                    Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    for (int i = 1; i < lines.Length; i++) {
                        if (lines[i].Length == 0) continue;
                        int split = lines[i].IndexOf(':');
                        // A line with no colon, or one starting with a colon, is rejected instead
                        // of ignored.
                        if (split < 1) { Reply(stream, 400, Error("bad_header")); return; }
                        string name = lines[i].Substring(0, split).Trim();
                        // Names compare case-insensitively, so "content-length" and
                        // "Content-Length" together count as a duplicate.
                        if (headers.ContainsKey(name)) { Reply(stream, 400, Error("duplicate_header")); return; }
                        headers.Add(name, lines[i].Substring(split+1).Trim());
                    }
                    // Only Content-Length bodies are read; a request with no Content-Length has a
                    // zero-length body.
                    if (headers.ContainsKey("Transfer-Encoding")) { Reply(stream, 400, Error("transfer_encoding_not_supported")); return; }
                    int length = 0; string lengthHeader;
                    if (headers.TryGetValue("Content-Length", out lengthHeader) && (!int.TryParse(lengthHeader, out length) || length < 0)) {
                        Reply(stream, 400, Error("bad_content_length")); return;
                    }
                    // Any request carrying an Origin header is refused, so browser pages cannot
                    // call either listener.
                    if (headers.ContainsKey("Origin")) { RejectAndDrain(stream, client, 403, "browser_origins_not_allowed", length); return; }
                    if (peer && !networking) { RejectAndDrain(stream, client, 503, "network_disabled", length); return; }
                    bool authenticated = false;
                    bool callerMasterKey = false;
                    int callerId = 0;
                    string authorization;
                    // The peer listener accepts only PeerToken. The loopback listener accepts the
                    // master token, the generic agent token or any per-worm token, and re-syncs
                    // the worm tokens first so a newly entitled worm can authenticate right away.
                    // Every per-worm token is compared with no early exit, and a match sets
                    // callerId to that worm's id.
                    if (headers.TryGetValue("Authorization", out authorization)) {
                        if (peer) {
                            authenticated = ConstantTimeEquals(authorization, "Bearer " + PeerToken);
                        } else {
                            bool masterKey = ConstantTimeEquals(authorization, "Bearer " + Token);
                            bool genericAgentKey = ConstantTimeEquals(authorization, "Bearer " + AgentToken);
                            callerMasterKey = masterKey;
                            SyncAgentTokens();
                            bool perWormKey = false;
                            lock (agentLock) {
                                foreach (KeyValuePair<int, string> candidate in agentTokens) {
                                    bool matches = ConstantTimeEquals(authorization, "Bearer " + candidate.Value);
                                    perWormKey |= matches;
                                    if (matches) callerId = candidate.Key;
                                }
                                // For the master or generic key, callerId becomes the first
                                // entitled worm whose name is "Aital" in dictionary order, or
                                // keeps its earlier value if there is none.
                                if (genericAgentKey || masterKey)
                                    foreach (KeyValuePair<int, Dictionary<string, object>> candidate in agentMetadata)
                                        if (Str(candidate.Value, "name") == "Aital") { callerId = candidate.Key; break; }
                            }
                            authenticated = masterKey || genericAgentKey || perWormKey;
                        }
                    }
                    if (!authenticated) { RejectAndDrain(stream, client, 401, "unauthorized", length); return; }
                    // The size limit is checked only after authentication; the body buffer is then
                    // allocated at exactly Content-Length.
                    int allowedBody = peer && start[1] == "/peer/memory" ? 512 * 1024 : MaxBody;
                    if (length > allowedBody) { RejectAndDrain(stream, client, 413, "body_too_large", length); return; }
                    byte[] body = new byte[length]; int total = 0;
                    // Read may return fewer bytes than asked, so it loops; a closed stream before
                    // the full length gives incomplete_body.
                    while (total < length) {
                        int read = stream.Read(body, total, length - total); if (read <= 0) { Reply(stream, 400, Error("incomplete_body")); return; }
                        total += read;
                    }
                    string method = start[0], route = start[1];
                    // Each listener has its own state route; only the loopback one attributes the
                    // caller, with no arguments.
                    if (method == "GET" && route == (peer ? "/peer/state" : "/api/state")) {
                        if (peer) Reply(stream, 200, PeerState());
                        else { AttributeCaller(headers, callerId, callerMasterKey, null); Reply(stream, 200, snapshot()); }
                        return;
                    }
                    if (peer && method == "GET" && route == "/peer/info") { Reply(stream, 200, PeerInfo()); return; }
                    // Apart from the two GET routes above, every route must be POST; other methods
                    // get 404 rather than 405.
                    if (method != "POST") { Reply(stream, 404, Error("route_not_found")); return; }
                    string type;
                    // Only the media type before any ';' is compared, so "application/json;
                    // charset=utf-8" passes.
                    if (!headers.TryGetValue("Content-Type", out type) || !type.Split(';')[0].Trim().Equals("application/json", StringComparison.OrdinalIgnoreCase)) {
                        Reply(stream, 415, Error("expected_application_json")); return;
                    }
                    Dictionary<string, object> args;
                    // Parse throws both for malformed JSON and for a top-level value that is not
                    // an object, and both become invalid_json.
                    try { args = Parse(Encoding.UTF8.GetString(body)); }
                    catch { Reply(stream, 400, Error("invalid_json")); return; }
                    // A peer message needs a language from the five codes, text of 1–500
                    // characters, a speaker of at most 64 characters and a GUID sender, which is
                    // rewritten in "D" format. Any transport other than "internet" is reported as
                    // "lan", and remote is always true.
                    if (peer && route == "/peer/message") {
                        string text = Str(args, "text"), language = Str(args, "language"), speaker = Str(args, "speaker"), sender = Str(args, "worldId");
                        Guid senderId;
                        if (!AllowedLanguage(language) || text.Length == 0 || text.Length > 500 || speaker.Length > 64 || !Guid.TryParse(sender, out senderId)) {
                            Reply(stream, 400, Error("invalid_message")); return;
                        }
                        sender = senderId.ToString("D");
                        Dictionary<string, object> result = new Dictionary<string, object> { {"text", text}, {"language", language}, {"speaker", speaker}, {"worldId", sender}, {"remote", true} };
                        string transport = Str(args, "transport");
                        result["transport"] = transport == "internet" ? "internet" : "lan";
                        Reply(stream, 200, command("receive_message", result)); return;
                    }
                    if (peer && route == "/peer/migrate") {
                        Dictionary<string, object> migration = Obj(args, "migration");
                        Guid source, target;
                        // The migration is accepted only when it targets this world and comes from
                        // another; only the inner migration object goes to receive_migrant.
                        if (!Guid.TryParse(Str(migration,"sourceWorldId"), out source) || !Guid.TryParse(Str(migration,"targetWorldId"), out target) || target.ToString("D") != worldId || source.ToString("D") == worldId) {
                            Reply(stream, 400, Error("invalid_migration_world")); return;
                        }
                        Reply(stream, 200, command("receive_migrant", migration)); return;
                    }
                    if (peer && route == "/peer/memory") {
                        string sender = Str(args, "worldId");
                        Dictionary<string, object> memory = Obj(args, "memory");
                        Guid senderId;
                        // An empty or missing memory object is rejected, and so is a sender id
                        // equal to this world's.
                        if (!Guid.TryParse(sender, out senderId) || senderId.ToString("D") == worldId || memory.Count == 0) { Reply(stream, 400, Error("invalid_memory")); return; }
                        sender = senderId.ToString("D");
                        lock (peerLock) {
                            DateTime last;
                            // One push per sender every 5 seconds: a second push 3 seconds after
                            // the first gets 429. At most 32 different senders are tracked, and
                            // the time is recorded before the host command runs.
                            if (memoryReceived.TryGetValue(sender, out last) && (DateTime.UtcNow - last).TotalSeconds < 5) {
                                Reply(stream, 429, Error("memory_rate_limited")); return;
                            }
                            if (!memoryReceived.ContainsKey(sender) && memoryReceived.Count >= 32) {
                                Reply(stream, 429, Error("memory_peer_limit")); return;
                            }
                            memoryReceived[sender] = DateTime.UtcNow;
                        }
                        Reply(stream, 200, command("receive_memory", new Dictionary<string, object> { {"worldId", sender}, {"memory", memory}, {"remote", true} })); return;
                    }
                    if (!peer && route == "/api/command") {
                        string name = Str(args, "name");
                        // The five migration command names are refused here, so they reach the
                        // host only through /peer/migrate or ProcessMigrations.
                        if (IsInternalMigration(name)) { Reply(stream, 403, Error("migration_transport_only")); return; }
                        if (name.Length == 0 || name.Length > 64) { Reply(stream, 400, Error("invalid_command")); return; }
                        Dictionary<string, object> values = Obj(args, "args");
                        AttributeCaller(headers, callerId, callerMasterKey, values);
                        // These command names are served by this class itself; any other valid
                        // name is passed to the host command delegate.
                        if (name == "peer_message") Reply(stream, 200, new Dictionary<string, object> { {"result", BroadcastMessage(Str(values,"language"),Str(values,"text"),Str(values,"speaker"))} });
                        else if (name == "exchange_memory") Reply(stream, 200, new Dictionary<string, object> { {"result", ExchangeMemory()} });
                        else if (name == "network_enable" || name == "ministry_network") {
                            object enabled;
                            // "enabled" must be a JSON boolean; the reply reports the networking
                            // state and peer port after the change.
                            if (!values.TryGetValue("enabled", out enabled) || !(enabled is bool)) { Reply(stream, 400, Error("enabled_must_be_boolean")); return; }
                            SetNetworking((bool)enabled);
                            Reply(stream, 200, new Dictionary<string, object> { {"enabled", networking}, {"peerPort", PeerPort}, {"worldId", worldId} });
                        } else if (name == "pair" || name == "ministry_pair") Reply(stream, 200, new Dictionary<string, object> { {"result", Pair(Str(values,"address"),Str(values,"key"))} });
                        else if (name == "peers") Reply(stream, 200, new Dictionary<string, object> { {"peers", GetPeers()} });
                        else if (name == "agent_credentials") Reply(stream, 200, AgentCredentials());
                        else Reply(stream, 200, command(name, values));
                        return;
                    }
                    Reply(stream, 404, Error("route_not_found"));
                }
                catch (ArgumentException) { SafeReply(stream, 400, Error("invalid_arguments")); }
                catch { SafeReply(stream, 500, Error("request_failed")); }
            }
        }

        /// <summary>
        /// Compares every position up to the longer length, XOR-ing the characters and treating
        /// missing ones as 0, so the time taken does not depend on where the first difference is.
        /// The length difference is folded in first: "ab" against "abc" starts with 2 XOR 3 = 1, so
        /// the result is false.
        /// </summary>
        static bool ConstantTimeEquals(string a, string b)
        {
            int diff = a.Length ^ b.Length;
            int max = Math.Max(a.Length, b.Length);
            for (int i = 0; i < max; i++) diff |= (i < a.Length ? a[i] : 0) ^ (i < b.Length ? b[i] : 0);
            return diff == 0;
        }

        static Dictionary<string, object> Error(string value) { return new Dictionary<string, object> { {"error", value} }; }

        /// <summary>
        /// Command names that only the migration transport may issue; the loopback API refuses them
        /// with 403.
        /// </summary>
        public static bool IsInternalMigration(string name)
        {
            return name == "prepare_migration" || name == "receive_migrant" || name == "finish_migration" ||
                   name == "reject_migration" || name == "migration_outbox";
        }

        /// <summary>
        /// Uses the nested "receipt" object when it has any entries, otherwise treats the whole
        /// result as the receipt.
        /// </summary>
        public static Dictionary<string, object> MigrationReceipt(Dictionary<string, object> result)
        {
            Dictionary<string, object> receipt = Obj(result, "receipt");
            return receipt.Count > 0 ? receipt : result;
        }

        /// <summary>
        /// Does nothing while networking is off; the host has to call it to send migrations. It
        /// asks the host for its outbox and sends each "lan" entry whose targetWorldId is a paired
        /// world to /peer/migrate. Only a receipt status of "accepted" or "rejected" leads to
        /// finish_migration or reject_migration; any other status or failure issues no command for
        /// that entry.
        /// </summary>
        public void ProcessMigrations()
        {
            if (!networking) return;
            Dictionary<string, object> outbox = command("migration_outbox", new Dictionary<string, object>());
            object rawList;
            IEnumerable migrations = outbox.TryGetValue("migrations", out rawList) ? rawList as IEnumerable : null;
            if (migrations == null) return;
            foreach (object raw in migrations) {
                Dictionary<string, object> migration = raw as Dictionary<string, object>;
                if (migration == null || Str(migration, "transport") != "lan") continue;
                Peer peer = null;
                // The lookup uses the targetWorldId string as given, while map keys are GUIDs in
                // "D" format.
                lock (peerLock) peerMap.TryGetValue(Str(migration, "targetWorldId"), out peer);
                if (peer == null || !peer.Paired) continue;
                try {
                    Dictionary<string, object> response = Remote(ValidatePeerAddress(peer.Address), peer.Key, "/peer/migrate",
                        new Dictionary<string, object> { {"worldId", worldId}, {"migration", migration} });
                    Dictionary<string, object> receipt = MigrationReceipt(response);
                    string status = Str(receipt, "status");
                    if (status != "accepted" && status != "rejected") continue;
                    command(status == "accepted" ? "finish_migration" : "reject_migration", new Dictionary<string, object> {
                        {"transferId", Str(migration, "transferId")}, {"receipt", receipt}
                    });
                } catch { }
            }
        }

        static void SafeReply(NetworkStream stream, int status, object body) { try { Reply(stream, status, body); } catch { } }

        /// <summary>
        /// Sends the error reply first, then shuts down sending and reads and discards up to
        /// min(length, 512 KiB) of the unread body in 8 KiB chunks. The read stops early when the
        /// peer closes, and any error is ignored.
        /// </summary>
        static void RejectAndDrain(NetworkStream stream, TcpClient client, int status, string error, int length)
        {
            Reply(stream, status, Error(error));
            if (length <= 0) return;
            try {
                client.Client.Shutdown(SocketShutdown.Send);
                byte[] scratch = new byte[8192];
                int remaining = Math.Min(length, 512 * 1024);
                while (remaining > 0) {
                    int read = stream.Read(scratch, 0, Math.Min(scratch.Length, remaining));
                    if (read <= 0) break;
                    remaining -= read;
                }
            } catch { }
        }

        static void Reply(NetworkStream stream, int status, object body)
        {
            // Only 200 and 401 get their usual reason phrases; every other status is sent with
            // "Error".
            string reason = status == 200 ? "OK" : status == 401 ? "Unauthorized" : "Error";
            byte[] json = Encoding.UTF8.GetBytes(Json(body));
            // Content-Length is the UTF-8 byte count of the body, and Connection: close matches
            // the one-request-per-connection handling.
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " " + reason + "\r\nContent-Type: application/json; charset=utf-8\r\nContent-Length: " + json.Length + "\r\nCache-Control: no-store\r\nX-Content-Type-Options: nosniff\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length); stream.Write(json, 0, json.Length);
        }

        /// <summary>
        /// Serialises enable and disable against each other and against Dispose, which calls the
        /// core method while it already holds the lock.
        /// </summary>
        public void SetNetworking(bool enabled)
        {
            lock (networkLock) SetNetworkingCore(enabled);
        }

        /// <summary>
        /// Throws once disposed and does nothing if the state is unchanged. Disabling clears the
        /// flag and bumps the epoch first, so every loop sees it. It then stops the listener and
        /// closes UDP, which makes the blocked accept and receive calls throw and exit, and marks
        /// every known world as offline.
        /// </summary>
        void SetNetworkingCore(bool enabled)
        {
            if (disposed) throw new ObjectDisposedException("LocalServices");
            if (enabled == networking) return;
            if (!enabled) {
                networking = false; Interlocked.Increment(ref epoch);
                if (peerListener != null) peerListener.Stop(); if (discovery != null) discovery.Close();
                peerListener = null; discovery = null; PeerPort = 0;
                lock (peerLock) foreach (Peer peer in peerMap.Values) peer.Status = "Сеть выключена";
                return;
            }
            // Listens on all interfaces, trying 47841–47849 except the discovery port.
            peerListener = Bind(IPAddress.Any, 47841, 47849);
            PeerPort = ((IPEndPoint)peerListener.LocalEndpoint).Port;
            // The flag must be true before Listen, because the peer accept loop exits at once
            // while networking is false.
            networking = true;
            int currentEpoch = Interlocked.Increment(ref epoch);
            Listen(peerListener, true);
            UdpClient udp = null;
            try {
                udp = new UdpClient(AddressFamily.InterNetwork);
                // Address reuse lets several instances on one machine bind the same discovery
                // port; if binding fails, only discovery is lost.
                udp.Client.ExclusiveAddressUse = false;
                udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                udp.Client.Bind(new IPEndPoint(IPAddress.Any, DiscoveryPort));
                udp.EnableBroadcast = true; discovery = udp; StartDiscovery(udp, currentEpoch);
            } catch (SocketException) {
                if (udp != null) udp.Close();
                // Discovery is an optimisation; internet/manual pairing still works when UDP is blocked.
            }
            // Maintenance loop: refreshes paired worlds, pushes memory when 30 seconds have
            // passed, then sleeps 40 × 100 ms, about 4 seconds, checking the flags on each step so
            // a disable or a newer epoch is noticed within about 100 ms.
            new Thread(() => {
                DateTime lastMemory = DateTime.MinValue;
                while (!disposed && networking && currentEpoch == epoch) {
                    RefreshPeers();
                    if ((DateTime.UtcNow-lastMemory).TotalSeconds >= 30) { ExchangeMemory(); lastMemory = DateTime.UtcNow; }
                    for (int i=0;i<40 && networking && currentEpoch == epoch && !disposed;i++) Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Advertised in discovery broadcasts and at /peer/info; PeerState adds the host snapshot
        /// under "state", and Pair and RefreshPeers keep that part.
        /// </summary>
        Dictionary<string, object> PeerInfo() { return new Dictionary<string, object> {
            {"protocol", "wormworld-v1"}, {"id", worldId}, {"name", "Өйдөөх чиэрбэ"}, {"port", PeerPort},
            {"languages", new[]{"ru","en","es","sah","zh"}}
        }; }
        Dictionary<string, object> PeerState() { Dictionary<string, object> result = PeerInfo(); result.Add("state", snapshot()); return result; }

        /// <summary>
        /// Starts a receiver thread and a broadcaster thread tied to this epoch. The receiver drops
        /// datagrams over 1024 bytes or from non-private addresses, needs protocol "wormworld-v1",
        /// a GUID id that is not this world's and a port from 1024 to 65535, and cuts names to 64
        /// characters. A new world is added unpaired only while fewer than 32 are known. Only an
        /// unpaired entry takes its address from the datagram's source, so a paired world keeps its
        /// stored address.
        /// </summary>
        void StartDiscovery(UdpClient udp, int currentEpoch)
        {
            new Thread(() => {
                while (!disposed && networking && currentEpoch == epoch) {
                    try {
                        IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                        byte[] data = udp.Receive(ref remote); if (data.Length > 1024 || !IsLocalAddress(remote.Address)) continue;
                        Dictionary<string, object> message = Parse(Encoding.UTF8.GetString(data));
                        string peerId = Str(message,"id");
                        if (Str(message,"protocol") != "wormworld-v1" || peerId == worldId) continue;
                        Guid parsedId; int port;
                        if (!Guid.TryParse(peerId,out parsedId) || !int.TryParse(Str(message,"port"),out port) || port<1024 || port>65535) continue;
                        peerId = parsedId.ToString("D");
                        // Checked again after normalising, since an id that differs only in case
                        // or format from worldId passes the first check.
                        if (peerId == worldId) continue;
                        string name = Str(message,"name"); if (name.Length > 64) name = name.Substring(0,64);
                        lock (peerLock) {
                            Peer peer; if (!peerMap.TryGetValue(peerId,out peer)) { if (peerMap.Count >= 32) continue; peer = new Peer { Id = peerId, Paired = false }; peerMap.Add(peerId,peer); }
                            peer.Name = name; peer.Seen = DateTime.UtcNow;
                            if (!peer.Paired) { peer.Address = "http://" + remote.Address + ":" + port; peer.Status = "Обнаружен в локальной сети; нужен ключ приглашения"; }
                        }
                    } catch (ObjectDisposedException) { break; }
                    catch (SocketException) { if (!networking || disposed || currentEpoch != epoch) break; }
                    catch { }
                }
            }) { IsBackground = true }.Start();
            new Thread(() => {
                while (!disposed && networking && currentEpoch == epoch) {
                    // Broadcasts PeerInfo to the limited broadcast address every 30 × 100 ms,
                    // about 3 seconds, ignoring send errors.
                    try { byte[] data = Encoding.UTF8.GetBytes(Json(PeerInfo())); udp.Send(data, data.Length, new IPEndPoint(IPAddress.Broadcast, DiscoveryPort)); } catch { }
                    for (int i = 0; i < 30 && networking && currentEpoch == epoch && !disposed; i++) Thread.Sleep(100);
                }
            }) { IsBackground = true }.Start();
        }

        static bool IsLocalAddress(IPAddress address)
        {
            if (IPAddress.IsLoopback(address)) return true;
            if (address.AddressFamily == AddressFamily.InterNetwork) {
                byte[] b = address.GetAddressBytes();
                return b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168) || (b[0] == 169 && b[1] == 254);
            }
            return address.IsIPv6LinkLocal || address.GetAddressBytes()[0] == 0xfc || address.GetAddressBytes()[0] == 0xfd;
        }

        /// <summary>
        /// Accepts only an absolute http or https URL with no user info, query or fragment and an
        /// empty path once trailing slashes are trimmed. Plain http is allowed only when the host
        /// is a literal local IP; https may use any host. Failures throw ArgumentException with a
        /// user-facing message, which Pair returns as its result.
        /// </summary>
        static Uri ValidatePeerAddress(string address)
        {
            Uri raw;
            if (!Uri.TryCreate(address.Trim().TrimEnd('/'), UriKind.Absolute, out raw) ||
                (raw.Scheme != "http" && raw.Scheme != "https") || raw.UserInfo.Length != 0 ||
                raw.Query.Length != 0 || raw.Fragment.Length != 0 || raw.AbsolutePath != "/") {
                throw new ArgumentException("Нужен адрес http://локальный-IP:порт или https://ваш-домен.");
            }
            if (raw.Scheme == "http") {
                IPAddress literal; if (!IPAddress.TryParse(raw.Host.Trim('[',']'), out literal) || !IsLocalAddress(literal)) throw new ArgumentException("Через интернет используйте HTTPS; HTTP доступен только по локальному IP.");
            }
            return raw;
        }

        /// <summary>
        /// Returns a user-facing status string instead of throwing. It checks the address and the
        /// 43-character key, then fetches /peer/state with the key as bearer token and checks the
        /// protocol and id. It refuses this world's own id and a 33rd world, stores the scheme,
        /// host and port with the trimmed key as a paired entry, replacing any discovered entry
        /// with the same id, and saves the paired list.
        /// </summary>
        public string Pair(string address, string key)
        {
            if (!networking) return "Сначала включите сеть.";
            try {
                Uri url = ValidatePeerAddress(address);
                if (key == null || key.Trim().Length != 43) return "Ключ приглашения должен содержать 43 символа.";
                Dictionary<string, object> state = Remote(url, key.Trim(), "/peer/state", null);
                string id = Str(state,"id"); Guid parsedId;
                if (Str(state,"protocol") != "wormworld-v1" || !Guid.TryParse(id,out parsedId)) return "У приложения несовместимый протокол.";
                id = parsedId.ToString("D");
                if (id == worldId) return "Это адрес вашего мира. Укажите другое приложение.";
                string name = Str(state,"name"); if (name.Length>64) name=name.Substring(0,64);
                lock (peerLock) {
                    if (peerMap.Count >= 32 && !peerMap.ContainsKey(id)) return "Достигнут предел в 32 соседних мира.";
                    peerMap[id] = new Peer { Id=id, Name=name, Address=url.GetLeftPart(UriPartial.Authority), Key=key.Trim(), Paired=true, Status="Подключён", Seen=DateTime.UtcNow, State=Obj(state,"state") };
                    SavePeers();
                }
                return "Мир подключён. Состояние обновляется каждые 4 секунды.";
            } catch (ArgumentException ex) { return ex.Message; }
            catch (WebException ex) {
                // GetResponse reports 4xx and 5xx replies as WebException, so a 401 from the other
                // world means the invitation key was wrong.
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.Unauthorized) return "Неверный ключ приглашения.";
                return "Мир недоступен. Проверьте адрес, включение сети и разрешение брандмауэра.";
            }
            catch { return "Не удалось подключить мир."; }
        }

        /// <summary>
        /// Sends one request to another world and returns its JSON object reply; a null payload
        /// means GET, anything else is POSTed as JSON. Redirects and proxies are off, timeouts are
        /// 4 seconds, and the reply must be 200 and no larger than 2,097,152 bytes, checked against
        /// the declared length and again while streaming. Setting SecurityProtocol changes the TLS
        /// setting for the whole process.
        /// </summary>
        static Dictionary<string, object> Remote(Uri endpoint, string key, string path, object payload)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(new Uri(endpoint, path));
            request.Method = payload == null ? "GET" : "POST";
            request.Timeout = 4000; request.ReadWriteTimeout = 4000; request.AllowAutoRedirect = false; request.Proxy = null;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
            request.Accept = "application/json";
            if (payload != null) {
                byte[] content = Encoding.UTF8.GetBytes(Json(payload));
                request.ContentType = "application/json; charset=utf-8"; request.ContentLength = content.Length;
                using (Stream stream = request.GetRequestStream()) stream.Write(content, 0, content.Length);
            }
            using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
                if (response.StatusCode != HttpStatusCode.OK) throw new IOException("Unexpected response.");
                if (response.ContentLength > 2_097_152) throw new IOException("Response too large.");
                using (Stream stream = response.GetResponseStream()) using (MemoryStream memory = new MemoryStream()) {
                    byte[] buffer = new byte[8192]; int count;
                    while ((count = stream.Read(buffer,0,buffer.Length)) > 0) {
                        if (memory.Length + count > 2_097_152) throw new IOException("Response too large.");
                        memory.Write(buffer,0,count);
                    }
                    return Parse(Encoding.UTF8.GetString(memory.ToArray()));
                }
            }
        }

        /// <summary>
        /// Copies the paired list under the lock and makes the network calls outside it, so a slow
        /// world does not block other users of peerMap. A reply whose id or protocol no longer
        /// matches counts as a failure, and a failure changes only the status, so the world stays
        /// paired and is retried on the next pass.
        /// </summary>
        void RefreshPeers()
        {
            List<Peer> paired = new List<Peer>();
            lock (peerLock) foreach (Peer peer in peerMap.Values) if (peer.Paired) paired.Add(peer);
            foreach (Peer peer in paired) {
                if (!networking || disposed) return;
                try {
                    Dictionary<string, object> state = Remote(ValidatePeerAddress(peer.Address), peer.Key, "/peer/state", null);
                    if (Str(state,"id") != peer.Id || Str(state,"protocol") != "wormworld-v1") throw new IOException("World identity changed.");
                    lock (peerLock) { peer.State = Obj(state,"state"); peer.Seen = DateTime.UtcNow; peer.Status = "Подключён"; }
                } catch { lock (peerLock) peer.Status = "Недоступен; повторное подключение"; }
            }
        }

        /// <summary>
        /// Paired worlds are always listed; discovered ones are hidden once unseen for over 20
        /// seconds. lastSeen uses the round-trip "o" format and is DateTime.MinValue for paired
        /// worlds loaded from disk but not yet reached; the stored state dictionary is returned as
        /// is.
        /// </summary>
        public List<Dictionary<string, object>> GetPeers()
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();
            lock (peerLock) foreach (Peer peer in peerMap.Values) {
                if (!peer.Paired && (DateTime.UtcNow - peer.Seen).TotalSeconds > 20) continue;
                result.Add(new Dictionary<string, object> { {"id", peer.Id}, {"name", peer.Name}, {"address", peer.Address},
                    {"paired", peer.Paired}, {"status", peer.Status}, {"lastSeen", peer.Seen.ToString("o")}, {"state", peer.State} });
            }
            return result;
        }

        /// <summary>
        /// Checks the message as the receiving side does, fills in a default speaker when none is
        /// given, cuts it to 64 characters, and posts to every paired world. The transport is "lan"
        /// when the world's host is a literal local IP and "internet" otherwise. The result counts
        /// successful deliveries out of the paired total, and failures are silently left out of the
        /// count.
        /// </summary>
        public string BroadcastMessage(string language, string text, string speaker)
        {
            if (!networking) return "Сеть выключена.";
            if (!AllowedLanguage(language) || String.IsNullOrWhiteSpace(text) || text.Length > 500) {
                return "Укажите язык ru/en/es/sah/zh и сообщение длиной до 500 символов.";
            }
            if (speaker == null || speaker.Length == 0) speaker = "Червячок";
            if (speaker.Length > 64) speaker = speaker.Substring(0,64);
            List<Peer> paired = new List<Peer>();
            lock (peerLock) foreach (Peer peer in peerMap.Values) if (peer.Paired) paired.Add(peer);
            int sent=0;
            foreach (Peer peer in paired) {
                if (!networking || disposed) break;
                try {
                    Uri endpoint=ValidatePeerAddress(peer.Address); IPAddress addr;
                    string transport = IPAddress.TryParse(endpoint.Host.Trim('[',']'), out addr) && IsLocalAddress(addr) ? "lan" : "internet";
                    Remote(endpoint, peer.Key, "/peer/message", new Dictionary<string, object> { {"language", language}, {"text", text}, {"speaker", speaker}, {"worldId", worldId}, {"transport", transport} });
                    sent++;
                }
                catch { }
            }
            return "Доставлено соседним мирам: " + sent + " из " + paired.Count + ".";
        }

        /// <summary>
        /// Pushes the full host snapshot with this world's id to every paired world. The serialized
        /// size check matches the 512 KiB body limit that /peer/memory allows. The maintenance loop
        /// calls it every 30 seconds, well above the receiver's 5-second limit per sender.
        /// </summary>
        public string ExchangeMemory()
        {
            if (!networking) return "Сеть выключена.";
            List<Peer> paired = new List<Peer>();
            lock (peerLock) foreach (Peer peer in peerMap.Values) if (peer.Paired) paired.Add(peer);
            if (paired.Count == 0) return "Нет подключённых миров.";
            Dictionary<string, object> envelope = new Dictionary<string, object> { {"worldId", worldId}, {"memory", snapshot()} };
            if (Encoding.UTF8.GetByteCount(Json(envelope)) > 512*1024) return "Память слишком большая для обмена (предел 512 КБ).";
            int reached=0;
            foreach (Peer peer in paired) {
                if (!networking || disposed) break;
                try { Remote(ValidatePeerAddress(peer.Address), peer.Key, "/peer/memory", envelope); reached++; } catch { }
            }
            return "Память передана мирам: " + reached + " из " + paired.Count + ".";
        }

        static bool AllowedLanguage(string language)
        {
            // The same five codes that PeerInfo advertises.
            return language == "ru" || language == "en" || language == "es" || language == "sah" || language == "zh";
        }

        /// <summary>
        /// Writes only paired worlds, key included, replacing the whole file. It enumerates peerMap
        /// without locking, so callers must hold peerLock as Pair does.
        /// </summary>
        void SavePeers()
        {
            List<Dictionary<string, object>> saved = new List<Dictionary<string, object>>();
            foreach (Peer peer in peerMap.Values) if (peer.Paired)
                saved.Add(new Dictionary<string, object> { {"id",peer.Id}, {"name",peer.Name}, {"address",peer.Address}, {"key",peer.Key} });
            File.WriteAllText(Path.Combine(dataDir,"paired-worlds.json"), Json(saved), Encoding.UTF8);
        }

        /// <summary>
        /// Runs from the constructor before any thread exists, so it takes no lock. Entries are
        /// skipped when they are not objects, when 32 worlds are already loaded, when the id is not
        /// a GUID or is this world's, or when the key is not 43 characters. An address that fails
        /// validation throws and, because the try wraps the loop, stops loading the remaining
        /// entries.
        /// </summary>
        void LoadPeers()
        {
            string path = Path.Combine(dataDir,"paired-worlds.json"); if (!File.Exists(path)) return;
            try {
                JavaScriptSerializer serializer = Serializer();
                object[] saved = serializer.Deserialize<object[]>(File.ReadAllText(path));
                foreach (object raw in saved) {
                    Dictionary<string, object> item = raw as Dictionary<string, object>;
                    if (item == null || peerMap.Count >= 32) continue;
                    string id = Str(item,"id"), key = Str(item,"key");
                    Guid parsedId;
                    if (!Guid.TryParse(id,out parsedId) || key.Length != 43) continue;
                    id = parsedId.ToString("D");
                    if (id == worldId) continue;
                    Uri url = ValidatePeerAddress(Str(item,"address"));
                    peerMap[id] = new Peer { Id=id, Name=Str(item,"name"), Key=key, Address=url.GetLeftPart(UriPartial.Authority), Paired=true, Status="Сеть выключена", Seen=DateTime.MinValue };
                }
            } catch { }
        }

        public void Dispose()
        {
            // Networking is shut down before disposed is set, because SetNetworkingCore throws
            // once disposed is true; a second call returns at once.
            lock (networkLock) {
                if (disposed) return;
                if (networking) SetNetworkingCore(false);
                disposed = true;
                if (localListener != null) localListener.Stop();
            }
        }

        /// <summary>
        /// Rebuilds the set of worms that may hold their own API token from the current snapshot. A
        /// worm qualifies when apiEntitled is the boolean true and both id and apiLineageRootId
        /// parse to integers of at least 1; at most 200 are kept. Each call takes its revision
        /// before reading the snapshot: if revision 5's snapshot finishes after revision 6 was
        /// applied, 5 &lt; 6 and it returns without changes.
        /// </summary>
        public void SyncAgentTokens()
        {
            long revision = Interlocked.Increment(ref agentSyncSequence);
            Dictionary<string, object> current = snapshot();
            object rawWorms;
            // A string is itself IEnumerable, so it is ruled out explicitly before the cast.
            IEnumerable worms = current.TryGetValue("worms", out rawWorms) && !(rawWorms is string) ? rawWorms as IEnumerable : null;
            Dictionary<int, Dictionary<string, object>> desired = new Dictionary<int, Dictionary<string, object>>();
            if (worms != null) foreach (object raw in worms) {
                if (desired.Count >= 200) break;
                Dictionary<string, object> worm = raw as Dictionary<string, object>;
                object entitled;
                int id, root;
                if (worm == null || !worm.TryGetValue("apiEntitled", out entitled) || !(entitled is bool) || !(bool)entitled ||
                    !Int32.TryParse(Str(worm, "id"), out id) || id < 1 || !Int32.TryParse(Str(worm, "apiLineageRootId"), out root) || root < 1) continue;
                desired[id] = new Dictionary<string, object> { {"id", id}, {"name", Str(worm, "name")}, {"lineageRootId", root} };
            }
            lock (agentLock) {
                // Worker-created requests can start while an older command blocks
                // in the authoritative World. Only the newest snapshot may win,
                // otherwise that command truthfully says no one is alive and
                // erases the token returned a few milliseconds earlier.
                if (revision < agentSyncApplied) return;
                agentSyncApplied = revision;
                string root = Path.Combine(dataDir, "agent-tokens");
                Directory.CreateDirectory(root);
                List<int> obsolete = new List<int>();
                // Worms no longer entitled lose their token, metadata and token file.
                foreach (int id in agentTokens.Keys) if (!desired.ContainsKey(id)) obsolete.Add(id);
                foreach (int id in obsolete) {
                    agentTokens.Remove(id); agentMetadata.Remove(id);
                    string obsoleteFile = Path.Combine(root, id.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".txt");
                    if (File.Exists(obsoleteFile)) File.Delete(obsoleteFile);
                }
                foreach (KeyValuePair<int, Dictionary<string, object>> item in desired) {
                    // A new worm's token comes from LoadToken, so a 43-character file already on
                    // disk is reused and the token survives restarts.
                    if (!agentTokens.ContainsKey(item.Key))
                        agentTokens[item.Key] = LoadToken(Path.Combine("agent-tokens", item.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".txt"));
                    agentMetadata[item.Key] = item.Value;
                }
            }
        }

        /// <summary>
        /// Syncs first, then returns one entry per entitled worm: a copy of its metadata with the
        /// token, its file path and a fixed scope string, plus the loopback endpoint.
        /// </summary>
        public Dictionary<string, object> AgentCredentials()
        {
            SyncAgentTokens();
            List<Dictionary<string, object>> credentials = new List<Dictionary<string, object>>();
            lock (agentLock) foreach (KeyValuePair<int, string> item in agentTokens) {
                Dictionary<string, object> credential = new Dictionary<string, object>(agentMetadata[item.Key]);
                credential["token"] = item.Value;
                credential["tokenFile"] = Path.Combine(dataDir, "agent-tokens", item.Key.ToString(System.Globalization.CultureInfo.InvariantCulture) + ".txt");
                credential["scope"] = "simulation-and-explicit-world-connections";
                credentials.Add(credential);
            }
            return new Dictionary<string, object> { {"credentials", credentials}, {"endpoint", Endpoint} };
        }

        /// <summary>
        /// Does nothing without a non-empty X-Agent-Name header. For master-key callers, a wormId
        /// argument (or else id) naming an entitled worm overrides the caller id. A caller id below
        /// 1 means no worm to attribute, and an ArgumentException from the host is ignored so
        /// attribution never fails the request.
        /// </summary>
        void AttributeCaller(Dictionary<string, string> headers, int callerId, bool general, Dictionary<string, object> args)
        {
            string raw;
            if (!headers.TryGetValue("X-Agent-Name", out raw) || raw.Length == 0) return;
            if (general && args != null) {
                string target = args.ContainsKey("wormId") ? Str(args, "wormId") : Str(args, "id");
                int parsed;
                if (Int32.TryParse(target, out parsed)) lock (agentLock) if (agentMetadata.ContainsKey(parsed)) callerId = parsed;
            }
            if (callerId < 1) return;
            try { command("agent_identity", new Dictionary<string, object> { {"wormId", callerId}, {"agentName", NormalizeAgentName(raw)} }); }
            catch (ArgumentException) { }
        }

        /// <summary>
        /// Lower-cases the reported name and checks a fixed list of substrings in order, so the
        /// first match wins; null, empty or unmatched names give "AI".
        /// </summary>
        internal static string NormalizeAgentName(string reported)
        {
            string text = (reported ?? "").ToLowerInvariant();
            if (text.Contains("codex")) return "Codex";
            if (text.Contains("claude") || text.Contains("anthropic")) return "Claude";
            if (text.Contains("chatgpt")) return "ChatGPT";
            if (text.Contains("gemini")) return "Gemini";
            return "AI";
        }

        /// <summary>
        /// A new serializer per call, limited to 2,097,152 characters and nesting depth 64; both
        /// Json and Parse use it.
        /// </summary>
        internal static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 2_097_152, RecursionLimit = 64 }; }
        internal static string Json(object value) { return Serializer().Serialize(value); }
        /// <summary>
        /// Malformed JSON throws from the serializer; a literal null becomes an ArgumentException,
        /// so callers always get a non-null object.
        /// </summary>
        internal static Dictionary<string, object> Parse(string json)
        {
            Dictionary<string, object> result = Serializer().Deserialize<Dictionary<string, object>>(json);
            if (result == null) throw new ArgumentException("Expected an object.");
            return result;
        }

        /// <summary>
        /// Returns "" for a null source, a missing key or a null value; any other value goes
        /// through Convert.ToString, so a JSON number 7 becomes "7".
        /// </summary>
        internal static string Str(Dictionary<string, object> source, string key)
        {
            object value; return source != null && source.TryGetValue(key, out value) && value != null ? Convert.ToString(value) : "";
        }

        /// <summary>
        /// Returns a fresh empty dictionary when the key is missing or not an object, so callers
        /// can test Count instead of null.
        /// </summary>
        internal static Dictionary<string, object> Obj(Dictionary<string, object> source, string key)
        {
            object value; return source != null && source.TryGetValue(key, out value) && value is Dictionary<string, object> ? (Dictionary<string, object>)value : new Dictionary<string, object>();
        }

        /// <summary>
        /// Mutable record for one known world, read and written under peerLock. Discovered entries
        /// have Paired false and no Key; paired ones come from Pair or from the saved file.
        /// </summary>
        sealed class Peer
        {
            public string Id, Name, Address, Key, Status;
            public DateTime Seen;
            public bool Paired;
            public Dictionary<string, object> State;
        }
    }
}
