/*
 * Tests the agent-facing paths: the MCP bridge driving an open test world, its error replies when
 * no window is open, the local API's key and origin checks, the copy buttons, and the connect
 * button that runs a CLI found on PATH. The MCP tests call Serve directly with in-memory text and
 * parse each output line back into a dictionary, so they check the exact replies without starting
 * a process. TestWindow supplies a running habitat over a fresh directory, with or without the
 * form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Windows.Forms;
using Xunit;

namespace WormWorld.Tests
{
    public class AgentTests
    {
        /// <summary>
        /// Joins the lines with newlines plus a trailing one, so Serve reads each message in order.
        /// Empty output lines are dropped, giving one dictionary per reply in request order.
        /// </summary>
        static List<Dictionary<string, object>> Mcp(string dir, params string[] lines)
        {
            var output = new StringWriter();
            McpServer.Serve(dir, new StringReader(string.Join("\n", lines) + "\n"), output);
            var replies = new List<Dictionary<string, object>>();
            foreach (string line in output.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) replies.Add(LocalServices.Parse(line));
            return replies;
        }

        static Dictionary<string, object> Obj(Dictionary<string, object> source, string key) { return LocalServices.Obj(source, key); }

        static string ToolText(Dictionary<string, object> reply)
        {
            // Takes the first content item of a tool result and returns its text.
            return LocalServices.Str((Dictionary<string, object>)((System.Collections.ArrayList)Obj(reply, "result")["content"])[0], "text");
        }

        [Fact]
        public void McpBridgeDrivesTheOpenWorldAsTheNamedAgent()
        {
            // form: false gives a running world and API without the form.
            using (var window = new TestWindow(form: false))
            {
                int food = window.Worm(1).Food;
                // The notification has no id, so these five messages yield four replies. The tool
                // calls run in order, the feed before the state read.
                var replies = Mcp(window.Dir,
                    "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\",\"params\":{\"protocolVersion\":\"2025-06-18\",\"clientInfo\":{\"name\":\"claude-code\"}}}",
                    "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}",
                    "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/list\"}",
                    "{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"tools/call\",\"params\":{\"name\":\"world_command\",\"arguments\":{\"name\":\"feed\",\"args\":{\"id\":1,\"amount\":5}}}}",
                    "{\"jsonrpc\":\"2.0\",\"id\":4,\"method\":\"tools/call\",\"params\":{\"name\":\"world_state\",\"arguments\":{}}}");
                Assert.Equal(4, replies.Count);
                Assert.Equal("2025-06-18", Obj(replies[0], "result")["protocolVersion"]);
                Assert.Equal("oydookh-worm", Obj(Obj(replies[0], "result"), "serverInfo")["name"]);
                string tools = LocalServices.Json(Obj(replies[1], "result"));
                Assert.Contains("world_state", tools);
                Assert.Contains("world_command", tools);
                // replies[2] answers the feed command. Its effect is checked in the world: worm
                // 1's food must rise by exactly 5.
                Assert.Equal(false, Obj(replies[2], "result")["isError"]);
                Assert.Equal(food + 5, window.Worm(1).Food);
                Assert.Equal(false, Obj(replies[3], "result")["isError"]);
                Assert.Contains("\"worms\"", ToolText(replies[3]));
                Worm aital;
                // Reads the worm list under the habitat's Gate lock, then expects the agent name
                // recorded from the client named at initialize.
                lock (window.Habitat.Gate) aital = window.Habitat.World.Worms.Find(w => w.Name == "Aital");
                Assert.Equal("Claude", aital.AgentName);
            }
        }

        [Fact]
        public void McpWithoutAWindowAndWithAnUnknownMethodAnswersErrors()
        {
            // The fresh directory has no connection.json, so the tool call fails when it tries to
            // read it.
            string dir = TestWindow.NewDir();
            Directory.CreateDirectory(dir);
            var replies = Mcp(dir,
                "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"world_state\",\"arguments\":{}}}",
                "{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"resources/list\"}",
                "not json");
            // The tool failure arrives as a result with isError true, while the unknown method and
            // the unparsable line come back as JSON-RPC errors -32601 and -32700.
            Assert.Equal(true, Obj(replies[0], "result")["isError"]);
            Assert.Equal("MCP: это же приложение в режиме --mcp. Окно мира должно быть открыто.", ToolText(replies[0]));
            Assert.Equal(-32601, Obj(replies[1], "error")["code"]);
            Assert.Equal(-32700, Obj(replies[2], "error")["code"]);
        }

        /// <summary>
        /// Returns the HTTP status of a GET on /api/state with the given key, optionally with an
        /// Origin header. Error statuses arrive as a WebException and are read from its response.
        /// </summary>
        static int Status(string endpoint, string key, bool origin)
        {
            var request = (HttpWebRequest)WebRequest.Create(endpoint + "/api/state");
            request.Proxy = null;
            request.Headers[HttpRequestHeader.Authorization] = "Bearer " + key;
            if (origin) request.Headers["Origin"] = "http://example.test";
            try { using (var response = (HttpWebResponse)request.GetResponse()) return (int)response.StatusCode; }
            catch (WebException e) { return (int)((HttpWebResponse)e.Response).StatusCode; }
        }

        [Fact]
        public void ApiAcceptsAPerWormKeyAndRefusesWrongKeysAndBrowsers()
        {
            using (var window = new TestWindow(form: false))
            {
                // The first credential's token serves as a valid per-worm key.
                var credentials = (List<Dictionary<string, object>>)window.Habitat.Services.AgentCredentials()["credentials"];
                string token = LocalServices.Str(credentials[0], "token");
                string endpoint = window.Habitat.Services.Endpoint;
                Assert.Equal(200, Status(endpoint, token, false));
                // A wrong 43-character key must give 401; the valid key sent with an Origin header
                // must give 403.
                Assert.Equal(401, Status(endpoint, new string('x', 43), false));
                Assert.Equal(403, Status(endpoint, token, true));
            }
        }

        [Fact]
        public void CopyButtonsPutTheAitalKeyAndTheCodexCommandOnTheClipboard()
        {
            using (var window = new TestWindow())
            {
                window.Click("Копировать ключ Aital");
                // The copied key must equal the trimmed contents of the token file in the data
                // directory.
                Assert.Equal(File.ReadAllText(Path.Combine(window.Dir, "aital-api-token.txt")).Trim(), Clipboard.GetText());
                window.Click("Копировать для Codex");
                // The copied command must contain the full executable path, --mcp and the absolute
                // data directory.
                Assert.Equal("codex mcp add oydookh-worm -- " + Program.Executable + " --mcp --data-dir " + window.Dir, Clipboard.GetText());
            }
        }

        [Fact]
        public void ConnectCodexRunsTheCliFromPathAndReportsAMissingOne()
        {
            string path = Environment.GetEnvironmentVariable("PATH");
            string bin = TestWindow.NewDir();
            Directory.CreateDirectory(bin);
            string seen = Path.Combine(bin, "seen.txt");
            // A shell script with the CLI's name writes its arguments to seen.txt, so the test can
            // check what the app ran. chmod makes it executable, which ties this test to a
            // Unix-like system.
            File.WriteAllText(Path.Combine(bin, "codex"), "#!/bin/sh\necho \"$@\" > \"" + seen + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(bin, "codex") + "\"").WaitForExit();
            using (var window = new TestWindow())
            {
                try
                {
                    // Putting bin first on PATH makes the fake script the one found. The finally
                    // block restores the original PATH even when an assertion fails.
                    Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + path);
                    // Waits up to 20 seconds for the connect task.
                    window.Form.Connect("codex", "Codex").Wait(20000);
                    Assert.Equal("MCP добавлен в Codex. Откройте новый сеанс агента.", window.Habitat.Notice);
                    // The script must receive the same arguments as the copied command, without
                    // the program name.
                    Assert.Equal("mcp add oydookh-worm -- " + Program.Executable + " --mcp --data-dir " + window.Dir, File.ReadAllText(seen).Trim());
                    // With PATH empty the CLI cannot be found, and the click must report this in
                    // the status text.
                    Environment.SetEnvironmentVariable("PATH", "");
                    window.Click("Подключить Codex");
                    Assert.Equal("Не удалось найти установленный ИИ-агент. Скопируйте команду подключения.", window.Form.Status.Text);
                }
                finally { Environment.SetEnvironmentVariable("PATH", path); }
            }
        }
    }
}
