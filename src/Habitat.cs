/*
 * Keeps one World in memory, loads it from world.json in the data directory, replays up to 600
 * steps for time spent offline, and writes it back atomically. Start attaches LocalServices and
 * CloudRelay, which reach the world only through the Snapshot and Command delegates. Advance is
 * the periodic pump: it ticks the world, forwards new local chat, saves every eight seconds, and
 * schedules migration and peer-learning work. Every access to World happens under Gate, while most
 * peer queries and sends run outside it, some on background tasks guarded by Interlocked busy
 * flags. Cloud and migration commands use Services and Relay, so they need Start to have run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

namespace WormWorld
{
    /// <summary>Long-lived shared simulation and persistence engine.</summary>
    public sealed class Habitat : IDisposable
    {
        /// <summary>
        /// Monitor held around every World access in this class; Snapshot and Command take it too,
        /// so threads holding only those delegates are serialized against the pump.
        /// </summary>
        public readonly object Gate   = new object();
        public World  World;
        public readonly string DataDirectory;
        public string Notice = "Добро пожаловать в мир червячков";
        /// <summary>
        /// Advance measures the time since this instant against World.Speed milliseconds to decide
        /// whether to tick.
        /// </summary>
        public DateTime LastTick = DateTime.UtcNow;
        private DateTime lastSave    = DateTime.UtcNow;
        /// <summary>
        /// MinValue makes the first Advance learn from peers at once. lastMigration below starts at
        /// construction time instead, so random emigration waits a full minute.
        /// </summary>
        private DateTime lastPeerLearn = DateTime.MinValue;
        private DateTime lastMigration = DateTime.UtcNow;
        /// <summary>
        /// MinValue lets the first Advance start a direct migration pass immediately.
        /// </summary>
        private DateTime lastDirectMigration = DateTime.MinValue;
        private readonly Random migrationRandom = new Random();
        public LocalServices Services;
        public bool AutoLinkClients = false;
        public CloudRelay Relay;
        /// <summary>
        /// Highest chat id already considered for outward broadcast. Start seeds it with the newest
        /// stored message, so chat loaded from disk is not resent.
        /// </summary>
        private long lastBroadcastMessageId = 0;
        /// <summary>
        /// Interlocked flags that hold 1 while a background broadcast or migration pass runs. At
        /// most one of each is in flight, and extra requests are dropped rather than queued.
        /// </summary>
        private int broadcastBusy;
        private int migrationBusy;

        public Habitat(string dataDir)
        {
            this.DataDirectory = dataDir;
            Directory.CreateDirectory(dataDir);

            string path = Path.Combine(dataDir, "world.json");
            if (File.Exists(path))
            {
                try
                {
                    this.World = World.FromJson(File.ReadAllText(path, Encoding.UTF8));
                    Notice = "Память загружена · добро пожаловать домой";
                }
                catch
                {
                    // If loading throws for any reason, the file is first copied aside under a
                    // UTC-timestamped name and then a fresh world takes its place, so the next
                    // Save cannot overwrite the only copy.
                    File.Copy(path, Path.Combine(dataDir, "world-unreadable-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss") + ".json"), true);
                    this.World = new World();
                    Notice = "Повреждённое сохранение сохранено отдельно";
                }
            }
            else this.World = new World();

            string savedAt = Path.Combine(dataDir, "saved-at.txt");
            DateTime earlier;
            // Catch-up only happens for a world that was running when saved, and only if
            // saved-at.txt parses; RoundtripKind keeps the UTC marker that Save writes with the
            // "o" format.
            if (this.World.Running && File.Exists(savedAt) &&
                DateTime.TryParse(File.ReadAllText(savedAt), null, DateTimeStyles.RoundtripKind, out earlier))
            {
                // One step per three seconds away, clamped to 0..600: 90 seconds offline gives 30
                // steps, anything past 30 minutes gives 600, and a clock moved backwards gives a
                // negative span and so no steps.
                int steps = (int)Math.Min(600, Math.Max(0, (DateTime.UtcNow - earlier.ToUniversalTime()).TotalSeconds / 3.0));
                for (int i = 0; i < steps; i++) this.World.Tick();
                if (steps > 0) Notice = "Мир продолжил жизнь за время отсутствия · " + steps + " шагов";
            }
        }

        /// <summary>
        /// Runs in a fixed order: seed the per-world relay file, start services and adopt their
        /// world id before anything publishes state, create the relay, seed the broadcast
        /// watermark, then write agent files and save once.
        /// </summary>
        public void Start()
        {
            string globalCloud = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "cloud-connection.json");
            string localCloud  = Path.Combine(DataDirectory, "cloud-relay.json");
            if (!File.Exists(localCloud) && File.Exists(globalCloud))
            {
                var data = LocalServices.Parse(File.ReadAllText(globalCloud));
                // Global cloud credentials are a packaging seed only. Each world starts
                // disabled and activates only its own explicit worldId/key pairing.
                data["enabled"] = false;
                File.WriteAllText(localCloud, LocalServices.Json(data), new UTF8Encoding(false));
            }
            this.Services = new LocalServices(DataDirectory, Snapshot, Command);
            // BindWorldIdentity throws when the services id differs and the world already has
            // migration history, which aborts Start before the services are started.
            lock (Gate) this.World.BindWorldIdentity(this.Services.WorldId);
            this.Services.Start();
            this.Relay = new CloudRelay(DataDirectory, this.Services, Snapshot, Command);
            // The watermark must match the message list at this moment, so it is read under the
            // lock; messages added later compare against it in Advance.
            lock (Gate)
                if (this.World.Messages.Count > 0)
                    lastBroadcastMessageId = this.World.Messages[this.World.Messages.Count - 1].Id;
            WriteAgentFiles(); Save();
        }

        /// <summary>
        /// Returns the world's snapshot built under the lock; it reflects that moment only.
        /// </summary>
        public Dictionary<string, object> Snapshot()
        {
            lock (Gate) return this.World.GetSnapshot();
        }

        /// <summary>
        /// Handles migrate, the cloud commands and receive_memory here, and passes every other name
        /// to World.Command under the lock. The four migration-state commands are saved before
        /// returning, so once the call returns a crash cannot lose an escrowed worm or a stored
        /// receipt.
        /// </summary>
        public Dictionary<string, object> Command(string name, Dictionary<string, object> args)
        {
            if (args == null) args = new Dictionary<string, object>();

            // Routed before the lock because Migrate asks peers over the network first; it then
            // re-enters Command with prepare_migration, which locks on its own.
            if (name == "migrate")
                return Migrate(args);

            if (name == "cloud_configure")
            {
                object enabled;
                // Only a real boolean true enables the relay; the string "true", a number or a
                // missing key all configure it as disabled.
                bool explicitEnabled = args.TryGetValue("enabled", out enabled) && enabled is bool && (bool)enabled;
                return new Dictionary<string, object> {
                    { "status", Relay.Configure(LocalServices.Str(args, "url"), LocalServices.Str(args, "key"), explicitEnabled) }, { "ok", true }
                };
            }
            if (name == "cloud_pair")
                return new Dictionary<string, object> {
                    { "status", Relay.Pair(LocalServices.Str(args, "worldId"), LocalServices.Str(args, "key")) }
                };
            if (name == "cloud_message")
                return new Dictionary<string, object> {
                    { "status", Relay.SendMessage(LocalServices.Str(args, "language"), LocalServices.Str(args, "text"), LocalServices.Str(args, "speaker")) }
                };
            if (name == "cloud_peers")
                return new Dictionary<string, object> { { "peers", Relay.GetPeers() } };
            if (name == "cloud_memory")
                return new Dictionary<string, object> { { "status", Relay.ExchangeMemory() } };
            // The sender id must parse as a GUID, and memory must be an object of at most 524,288
            // bytes as UTF-8 JSON. At most 32 peer files are kept, but a peer that already has a
            // file may always overwrite it.
            if (name == "receive_memory")
            {
                object rawId, mem;
                Guid sourceId;
                if (!args.TryGetValue("worldId", out rawId) || !Guid.TryParse(Convert.ToString(rawId), out sourceId) ||
                    !args.TryGetValue("memory", out mem))
                    throw new ArgumentException("Неверная память мира");
                var payload = mem as Dictionary<string, object>;
                if (payload == null) throw new ArgumentException("Ожидается объект memory");
                string text = new JavaScriptSerializer().Serialize(payload);
                if (Encoding.UTF8.GetByteCount(text) > 512 * 1024) throw new ArgumentException("Память слишком большая");
                string peersDir = Path.Combine(DataDirectory, "peers");
                Directory.CreateDirectory(peersDir);
                lock (Gate)
                {
                    string target = Path.Combine(peersDir, sourceId.ToString("D") + ".json");
                    // The count check and the write share the lock, so two new peers arriving
                    // together cannot both pass the limit at 31 files.
                    if (!File.Exists(target) && Directory.GetFiles(peersDir, "*.json").Length >= 32)
                        throw new ArgumentException("Лимит памяти соседей: 32 мира");
                    // LearnFromPeer runs before the write, so a payload it rejects by throwing is
                    // never stored on disk.
                    World.LearnFromPeer(payload);
                    AtomicWrite(target, text);
                    Notice = "Получена память соседнего мира";
                }
                return new Dictionary<string, object> { { "ok", true } };
            }

            lock (Gate)
            {
                var r = World.Command(name, args);
                // Reset restarts message ids at 1, so the watermark must drop to 0 or every new
                // message would look already handled.
                if (name == "reset") lastBroadcastMessageId = 0;
                Notice = "Команда: " + name;
                // Save runs while Gate is still held, which Monitor allows because it is
                // re-entrant, so the file already contains the result being returned.
                if (name == "prepare_migration" || name == "receive_migrant" ||
                    name == "finish_migration" || name == "reject_migration") Save();
                return r;
            }
        }

        /// <summary>
        /// Accepts the target only if the chosen transport lists it now and its advertised state
        /// carries migrationProtocol; any transport other than lan is treated as internet. Each
        /// call creates a new transferId, so two migrate calls prepare two separate transfers.
        /// </summary>
        private Dictionary<string, object> Migrate(Dictionary<string, object> args)
        {
            string target = LocalServices.Str(args, "targetWorldId");
            string transport = LocalServices.Str(args, "transport") == "lan" ? "lan" : "internet";
            var peers = transport == "lan" ? Services.GetPeers() : Relay.GetPeers();
            bool compatible = false;
            foreach (var p in peers)
                if (LocalServices.Str(p, "id") == target &&
                    LocalServices.Obj(p, "state").ContainsKey("migrationProtocol"))
                    compatible = true;
            if (!compatible)
                throw new ArgumentException("Нужен подключённый мир с поддержкой миграции. Обновите приложение соседа.");

            var migrationArgs = new Dictionary<string, object>(args);
            migrationArgs["transferId"] = Guid.NewGuid().ToString("D");
            migrationArgs["transport"] = transport;
            var r = Command("prepare_migration", migrationArgs);
            Notice = "Миграция сохранена · ожидается приём в другом мире";
            return r;
        }

        /// <summary>
        /// Each call does at most one tick, then runs chores that each keep their own timestamp.
        /// </summary>
        public void Advance()
        {
            ChatMessage externallyBroadcast = null;
            lock (Gate)
            {
                TimeSpan elapsed = DateTime.UtcNow - LastTick;
                // World.Speed is the minimum gap in milliseconds; calling Advance more often
                // simply skips the tick.
                if (elapsed.TotalMilliseconds >= World.Speed)
                {
                    World.Tick();
                    LastTick = DateTime.UtcNow;
                }
                if (World.Messages.Count > 0)
                {
                    // Walks newest first down to the watermark and keeps the newest message not
                    // received from a peer, so peer chat is not echoed back. Only one message goes
                    // out per call, even when several are new.
                    for (int i = World.Messages.Count - 1; i >= 0; i--)
                    {
                        var msg = World.Messages[i];
                        if (msg.Id <= lastBroadcastMessageId) break;
                        if (msg.External) continue;
                        externallyBroadcast = msg;
                        break;
                    }
                    // The watermark jumps to the newest id either way, so skipped and external
                    // messages are never revisited.
                    lastBroadcastMessageId = World.Messages[World.Messages.Count - 1].Id;
                }
            }
            // If a previous broadcast is still sending, this message is dropped rather than
            // queued.
            if (externallyBroadcast != null &&
                ((Services != null && Services.NetworkingEnabled) || (Relay != null && Relay.Enabled)) &&
                Interlocked.CompareExchange(ref broadcastBusy, 1, 0) == 0)
            {
                ChatMessage message = externallyBroadcast;
                // Runs outside the lock on the thread pool; exceptions are swallowed so a failing
                // peer cannot break the pump, and the busy flag is cleared in finally.
                Task.Run(delegate {
                    try {
                        if (Services.NetworkingEnabled) Services.BroadcastMessage(message.Language, message.Text, message.Speaker);
                        if (Relay.Enabled) Relay.SendMessage(message.Language, message.Text, message.Speaker);
                    }
                    catch { } finally { Interlocked.Exchange(ref broadcastBusy, 0); }
                });
            }
            if ((DateTime.UtcNow - lastSave).TotalSeconds >= 8) { Save(); lastSave = DateTime.UtcNow; }
            // Every five seconds, starts one ProcessMigrations pass unless the previous pass is
            // still running.
            if (Services != null && (DateTime.UtcNow - lastDirectMigration).TotalSeconds >= 5)
            {
                lastDirectMigration = DateTime.UtcNow;
                if (Interlocked.CompareExchange(ref migrationBusy, 1, 0) == 0)
                    Task.Run(delegate { try { Services.ProcessMigrations(); } catch { } finally { Interlocked.Exchange(ref migrationBusy, 0); } });
            }
            // Once a minute there is a 10% chance to send a random worm to a random
            // migration-capable peer; cloud peers go over internet and all others over lan. Any
            // failure, such as the worm having died in the meantime, is swallowed.
            if (Services != null && Relay != null && (DateTime.UtcNow - lastMigration).TotalSeconds >= 60)
            {
                lastMigration = DateTime.UtcNow;
                if (migrationRandom.NextDouble() < 0.10)
                {
                    var targets = Services.GetPeers(); targets.AddRange(Relay.GetPeers());
                    targets.RemoveAll(p => !LocalServices.Obj(p, "state").ContainsKey("migrationProtocol"));
                    int wormId = 0;
                    // The worm is chosen under the lock but Migrate runs after release;
                    // prepare_migration looks the id up again and throws if the worm is gone.
                    lock (Gate) if (World.Running && World.Worms.Count > 0) wormId = World.Worms[migrationRandom.Next(World.Worms.Count)].Id;
                    if (wormId > 0 && targets.Count > 0)
                    {
                        var t = targets[migrationRandom.Next(targets.Count)];
                        try { Migrate(new Dictionary<string, object> { { "wormId", wormId },
                            { "targetWorldId", LocalServices.Str(t, "id") }, { "transport", LocalServices.Str(t, "transport") == "cloud" ? "internet" : "lan" } }); }
                        catch { }
                    }
                }
            }
            // Every 30 seconds, each peer's advertised state is fed to LearnFromPeer. The lock is
            // taken once per peer, so the world is not held for the whole loop.
            if (Services != null && (DateTime.UtcNow - lastPeerLearn).TotalSeconds >= 30)
            {
                lastPeerLearn = DateTime.UtcNow;
                var peers = Services.GetPeers();
                if (Relay != null) peers.AddRange(Relay.GetPeers());
                foreach (var p in peers)
                    if (p.ContainsKey("state"))
                        if (p["state"] is Dictionary<string, object>)
                            lock (Gate) World.LearnFromPeer((Dictionary<string, object>)p["state"]);
            }
        }

        /// <summary>
        /// Writes the world and then a round-trip UTC timestamp, both under the lock; the
        /// constructor uses the timestamp to fast-forward. ExportJson validates first, so an
        /// inconsistent world throws here instead of reaching disk.
        /// </summary>
        public void Save()
        {
            lock (Gate)
            {
                AtomicWrite(Path.Combine(DataDirectory, "world.json"), World.ExportJson());
                AtomicWrite(Path.Combine(DataDirectory, "saved-at.txt"), DateTime.UtcNow.ToString("o"));
            }
        }

        /// <summary>Stages a complete file before replacing the previous one.
        /// A crash may lose newer data, but cannot expose a half-written JSON file.</summary>
        public static void AtomicWrite(string path, string text)
        {
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text, new UTF8Encoding(false));
            // File.Replace swaps the staged file over the old one; a first write uses Move because
            // Replace needs an existing destination.
            if (File.Exists(path)) File.Replace(temporary, path, null);
            else File.Move(temporary, path);
        }

        /// <summary>
        /// Rewrites three agent connection files on every Start, each pointing at this executable
        /// with --mcp and this data directory. Paths are JSON-escaped for the JSON and TOML files,
        /// and single quotes are doubled for the PowerShell single-quoted strings.
        /// </summary>
        public void WriteAgentFiles()
        {
            string dir = Path.Combine(DataDirectory, "agents");
            Directory.CreateDirectory(dir);
            var server = new Dictionary<string, object> {
                { "command", Program.Executable },
                { "args", new[] { "--mcp", "--data-dir", DataDirectory } }
            };
            File.WriteAllText(Path.Combine(dir, "claude-mcp.json"), new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                {"mcpServers", new Dictionary<string, object>{{"oydookh-worm", server}}}
            }), Encoding.UTF8);
            string js = new JavaScriptSerializer().Serialize(Program.Executable);
            string jd = new JavaScriptSerializer().Serialize(DataDirectory);
            File.WriteAllText(Path.Combine(dir, "codex-mcp.toml"),
                "[mcp_servers.oydookh-worm]\r\ncommand = " + js + "\r\nargs = [\"--mcp\", \"--data-dir\", " + jd + "]\r\n", Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, "connect.ps1"),
                "# Run after launching the world. No API key is included in these commands.\r\n" +
                "$wormExe = '" + Program.Executable.Replace("'", "''") + "'\r\n" +
                "$wormMemory = '" + DataDirectory.Replace("'", "''") + "'\r\n" +
                "# Codex:\r\n# codex mcp add oydookh-worm -- $wormExe --mcp --data-dir $wormMemory\r\n" +
                "# Claude Code:\r\n# claude mcp add --scope user --transport stdio oydookh-worm -- $wormExe --mcp --data-dir $wormMemory\r\n", Encoding.UTF8);
        }

        /// <summary>
        /// Disposes the relay, then the services, then saves; Save still runs when neither was
        /// created.
        /// </summary>
        public void Dispose() { if (Relay != null) Relay.Dispose(); if (Services != null) Services.Dispose(); Save(); }
    }
}
