/*
 * Tests linking two worlds, either directly over loopback or through a Node.js relay script
 * started as a child process. For each link it checks that a chat message, a memory exchange and a
 * worm migration arrive. Each world is a TestWindow without a form. Background deliveries are
 * awaited with TestWindow.WaitFor, and world state is read under the habitat's Gate lock. The last
 * test checks that the networking checkbox turns links on.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace WormWorld.Tests
{
    /// <summary>Two worlds in one process, linked over loopback inside the CI's private network namespace.</summary>
    public class LinkTests
    {
        /// <summary>
        /// Builds a dictionary from alternating keys and values; for example, Args("wormId", 1,
        /// "text", "hi") gives wormId → 1 and text → "hi".
        /// </summary>
        static Dictionary<string, object> Args(params object[] pairs)
        {
            var args = new Dictionary<string, object>();
            for (int i = 0; i < pairs.Length; i += 2) args[(string)pairs[i]] = pairs[i + 1];
            return args;
        }

        /// <summary>
        /// Finds a worm by GlobalId under the Gate lock; the migration checks expect the same id in
        /// both worlds.
        /// </summary>
        static bool HasWorm(TestWindow window, string globalId)
        {
            lock (window.Habitat.Gate) return window.Habitat.World.Worms.Exists(w => w.GlobalId == globalId);
        }

        [Fact]
        public void LanPairingCarriesChatMemoryAndAMigration()
        {
            using (var a = new TestWindow(form: false))
            using (var b = new TestWindow(form: false))
            {
                // Networking must be on in both worlds before pairing.
                a.Habitat.Services.SetNetworking(true);
                b.Habitat.Services.SetNetworking(true);
                string address = "http://127.0.0.1:" + b.Habitat.Services.PeerPort;
                // A wrong 43-character key must be refused; pairing then succeeds with b's real
                // peer token.
                Assert.Equal("Неверный ключ приглашения.", a.Habitat.Services.Pair(address, new string('x', 43)));
                Assert.Equal("Мир подключён. Состояние обновляется каждые 4 секунды.", a.Habitat.Services.Pair(address, b.Habitat.Services.PeerToken));
                Assert.Equal("Подключён", LocalServices.Str(a.Habitat.Services.GetPeers()[0], "status"));

                // Worm 1 speaks, and Advance sends the message; b must store it marked External.
                a.Habitat.Command("say", Args("wormId", 1, "text", "Привет, сосед"));
                a.Habitat.Advance();
                TestWindow.WaitFor(() => { lock (b.Habitat.Gate) return b.Habitat.World.Messages.Exists(m => m.External && m.Text == "Привет, сосед"); }, 10);

                Assert.Equal("Память передана мирам: 1 из 1.", a.Habitat.Services.ExchangeMemory());
                // The memory exchange must leave a file named after a's world id in b's peers
                // folder.
                Assert.True(File.Exists(Path.Combine(b.Dir, "peers", a.Habitat.Services.WorldId + ".json")));

                string traveller = a.Worm(1).GlobalId;
                a.Habitat.Command("migrate", Args("wormId", 1, "targetWorldId", b.Habitat.Services.WorldId, "transport", "lan"));
                // Migrations run explicitly here. Afterwards the worm exists only in b and a's
                // outbox is empty.
                a.Habitat.Services.ProcessMigrations();
                Assert.True(HasWorm(b, traveller));
                Assert.False(HasWorm(a, traveller));
                Assert.Empty(a.Habitat.World.MigrationOutbox);
            }
        }

        /// <summary>
        /// Binding to port 0 lets the system pick a free loopback port, which is then released so
        /// the relay can use it.
        /// </summary>
        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Walks up from the test's base directory until it finds stubs/relay.js.
        /// </summary>
        static string RelayScript()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            while (!File.Exists(Path.Combine(dir, "stubs", "relay.js"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
            return Path.Combine(dir, "stubs", "relay.js");
        }

        [Fact]
        public void CloudPairingThroughTheRelayCarriesChatMemoryAndAMigration()
        {
            int port = FreePort();
            string key = "relay-access-key-for-tests-0123456789";
            using (var relay = Process.Start(new ProcessStartInfo("node", "\"" + RelayScript() + "\" --port " + port + " --key " + key) { UseShellExecute = false, RedirectStandardOutput = true }))
            using (var a = new TestWindow(form: false))
            using (var b = new TestWindow(form: false))
            {
                try
                {
                    // Blocks until the relay prints its first line, so the worlds do not try to
                    // connect before it is listening.
                    relay.StandardOutput.ReadLine(); // "relay: listening on …"
                    string url = "http://127.0.0.1:" + port;
                    Assert.Equal("Облачный сервер требует HTTPS. HTTP разрешён только для теста на 127.0.0.1.", a.Habitat.Relay.Configure("http://localhost:" + port, key, true));
                    foreach (var world in new[] { a, b }) world.Habitat.Command("cloud_configure", Args("url", url, "key", key, "enabled", true));
                    // Waits until b is online at the relay before a pairs with it.
                    TestWindow.WaitFor(() => b.Habitat.Relay.Status.StartsWith("Облако подключено"), 15);
                    var pair = a.Habitat.Command("cloud_pair", Args("worldId", b.Habitat.Services.WorldId, "key", b.Habitat.Services.PeerToken));
                    Assert.Equal("Миры соединены через облако. Входящие порты на компьютерах не нужны.", pair["status"]);

                    // Each send must report that it reached one of one paired world. Arrival in b
                    // is awaited afterwards.
                    Assert.Equal("Передано через облако: 1 из 1.", a.Habitat.Relay.SendMessage("ru", "Через облако", "Күн 1"));
                    Assert.Equal("Передано через облако: 1 из 1.", a.Habitat.Relay.ExchangeMemory());
                    TestWindow.WaitFor(() => { lock (b.Habitat.Gate) return b.Habitat.World.Messages.Exists(m => m.Transport == "internet" && m.Text == "Через облако"); }, 15);
                    TestWindow.WaitFor(() => File.Exists(Path.Combine(b.Dir, "peers", a.Habitat.Services.WorldId + ".json")), 15);

                    string traveller = a.Worm(1).GlobalId;
                    // The internet migration runs without a call to ProcessMigrations. The test
                    // waits for the worm to appear in b and for a's outbox to empty.
                    a.Habitat.Command("migrate", Args("wormId", 1, "targetWorldId", b.Habitat.Services.WorldId, "transport", "internet"));
                    TestWindow.WaitFor(() => HasWorm(b, traveller), 20);
                    TestWindow.WaitFor(() => { lock (a.Habitat.Gate) return a.Habitat.World.MigrationOutbox.Count == 0; }, 20);

                    // After reconfiguring with a wrong key, a's status must show the relay as
                    // unreachable and retrying.
                    a.Habitat.Command("cloud_configure", Args("url", url, "key", key + "-wrong", "enabled", true));
                    TestWindow.WaitFor(() => a.Habitat.Relay.Status == "Облачный сервер недоступен; повторное подключение", 15);
                }
                finally { relay.Kill(); }
            }
        }

        [Fact]
        public void NetworkingCheckboxTurnsWorldLinksOn()
        {
            using (var window = new TestWindow())
            {
                // Setting Checked directly must turn networking on and update the status text.
                window.Form.NetworkingBox.Checked = true;
                Assert.True(window.Habitat.Services.NetworkingEnabled);
                Assert.Equal("Связь включена · ключ нужен для обмена", window.Form.Status.Text);
            }
        }
    }
}
