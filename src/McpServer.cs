/*
 * Runs a line-oriented JSON-RPC 2.0 loop that answers the MCP handshake and forwards two tool
 * calls to the running world's local HTTP API. Serve reads one message per line, remembers the
 * client name from initialize and dispatches by method. A tools/call goes to Call, which reads
 * connection.json and the agent token file from the data directory on every call, so it always
 * uses their current contents. Every reply goes through Write, which flushes at once. Tool
 * failures come back as normal results with isError set, while protocol problems become JSON-RPC
 * errors.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace WormWorld
{
    /// <summary>
    /// The --mcp mode: an MCP server over stdin/stdout, one JSON-RPC 2.0 message per line, that
    /// bridges two tools to the open window's loopback API with Aital's key.
    /// </summary>
    public static class McpServer
    {
        /// <summary>
        /// Returned whenever the connection details cannot be read, or the API cannot be reached
        /// and gives no HTTP response, so the client sees the same text in both cases.
        /// </summary>
        const string WindowClosed = "MCP: это же приложение в режиме --mcp. Окно мира должно быть открыто.";

        /// <summary>
        /// Wraps the standard streams in UTF-8 without a byte-order mark, so nothing comes before
        /// the first JSON line. Always returns 0 once input ends.
        /// </summary>
        public static int Run(string dataDir)
        {
            var input = new StreamReader(Console.OpenStandardInput(), new UTF8Encoding(false));
            // AutoFlush and a bare "\n" newline keep each reply on one line and send it at once,
            // whatever the platform's line ending.
            var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
            Serve(dataDir, input, output);
            return 0;
        }

        /// <summary>
        /// Takes any reader and writer, so tests can drive it with in-memory text. Returns when
        /// ReadLine yields null, that is, at end of input.
        /// </summary>
        public static void Serve(string dataDir, TextReader input, TextWriter output)
        {
            // Kept across iterations and set only by initialize. Every later tools/call uses it,
            // so calls made before initialize go out without an agent name header.
            string agentName = "";
            string line;
            while ((line = input.ReadLine()) != null)
            {
                // Blank lines are skipped with no reply.
                if (line.Trim().Length == 0) continue;
                Dictionary<string, object> request;
                try { request = LocalServices.Parse(line); }
                catch (Exception) { Write(output, null, "error", Error(-32700, "Parse error")); continue; }
                object id;
                // Messages without an id are notifications and get no reply.
                if (!request.TryGetValue("id", out id)) continue;
                string method = LocalServices.Str(request, "method");
                Dictionary<string, object> parameters = LocalServices.Obj(request, "params");
                if (method == "initialize")
                {
                    // Overwritten on each initialize, so a second handshake changes the name sent
                    // with later calls.
                    agentName = LocalServices.Str(LocalServices.Obj(parameters, "clientInfo"), "name");
                    // Echoes the client's protocol version and falls back to the fixed string only
                    // when it is empty. For example, a client sending "2025-06-18" gets
                    // "2025-06-18" back.
                    string version = LocalServices.Str(parameters, "protocolVersion");
                    Write(output, id, "result", new Dictionary<string, object> {
                        { "protocolVersion", version.Length > 0 ? version : "2024-11-05" },
                        { "capabilities", new Dictionary<string, object> { { "tools", new Dictionary<string, object>() } } },
                        { "serverInfo", new Dictionary<string, object> { { "name", "oydookh-worm" }, { "version", "1.0" } } } });
                }
                else if (method == "ping") Write(output, id, "result", new Dictionary<string, object>());
                else if (method == "tools/list") Write(output, id, "result", new Dictionary<string, object> { { "tools", Tools() } });
                else if (method == "tools/call") Write(output, id, "result", Call(dataDir, agentName, parameters));
                else Write(output, id, "error", Error(-32601, "Method not found"));
            }
        }

        static Dictionary<string, object> Error(int code, string message)
        {
            return new Dictionary<string, object> { { "code", code }, { "message", message } };
        }

        /// <summary>
        /// The body goes under the key named by kind, "result" or "error", so a message never
        /// carries both. The id is echoed exactly as it was parsed.
        /// </summary>
        static void Write(TextWriter output, object id, string kind, object body)
        {
            output.WriteLine(LocalServices.Json(new Dictionary<string, object> { { "jsonrpc", "2.0" }, { "id", id }, { kind, body } }));
            // Flushes even though Run sets AutoFlush, because writers passed straight to Serve may
            // not have it set.
            output.Flush();
        }

        static object[] Tools()
        {
            // world_state takes no properties. world_command requires a string name and accepts an
            // optional args object.
            var empty = new Dictionary<string, object> { { "type", "object" }, { "properties", new Dictionary<string, object>() } };
            var command = new Dictionary<string, object> { { "type", "object" }, { "required", new[] { "name" } }, { "properties", new Dictionary<string, object> {
                { "name", new Dictionary<string, object> { { "type", "string" } } },
                { "args", new Dictionary<string, object> { { "type", "object" } } } } } };
            return new object[] {
                new Dictionary<string, object> { { "name", "world_state" }, { "inputSchema", empty } },
                new Dictionary<string, object> { { "name", "world_command" }, { "inputSchema", command } } };
        }

        /// <summary>
        /// Wraps the text as the single text item of an MCP tool result; error sets isError.
        /// </summary>
        static Dictionary<string, object> Result(string text, bool error)
        {
            return new Dictionary<string, object> {
                { "content", new object[] { new Dictionary<string, object> { { "type", "text" }, { "text", text } } } }, { "isError", error } };
        }

        static Dictionary<string, object> Call(string dataDir, string agentName, Dictionary<string, object> parameters)
        {
            string tool = LocalServices.Str(parameters, "name");
            Dictionary<string, object> arguments = LocalServices.Obj(parameters, "arguments");
            // An unknown tool name is rejected with isError true before any file is read.
            if (tool != "world_state" && tool != "world_command") return Result("Неизвестная команда.", true);
            string endpoint, token;
            try
            {
                var connection = LocalServices.Parse(File.ReadAllText(Path.Combine(dataDir, "connection.json")));
                endpoint = LocalServices.Str(connection, "endpoint");
                // connection.json gives the path of the token file, not the token itself;
                // whitespace such as a final newline is trimmed off. Any failure in these three
                // reads returns WindowClosed.
                token = File.ReadAllText(LocalServices.Str(connection, "agentTokenFile")).Trim();
            }
            catch (Exception) { return Result(WindowClosed, true); }
            try
            {
                // world_state becomes a GET on /api/state and world_command a POST on
                // /api/command, both appended to the endpoint.
                var request = (HttpWebRequest)WebRequest.Create(endpoint + (tool == "world_state" ? "/api/state" : "/api/command"));
                // The proxy is turned off so loopback requests go straight to the window. The
                // 10-second timeouts cap how long one call can hold up the loop, since Serve
                // handles one message at a time.
                request.Proxy = null; request.Timeout = 10000; request.ReadWriteTimeout = 10000;
                request.Headers[HttpRequestHeader.Authorization] = "Bearer " + token;
                // Sent only when initialize supplied a non-empty client name.
                if (agentName.Length > 0) request.Headers["X-Agent-Name"] = agentName;
                if (tool == "world_state") request.Method = "GET";
                else
                {
                    // Only name and args are forwarded; any other argument keys are dropped.
                    byte[] body = Encoding.UTF8.GetBytes(LocalServices.Json(new Dictionary<string, object> {
                        { "name", LocalServices.Str(arguments, "name") }, { "args", LocalServices.Obj(arguments, "args") } }));
                    // ContentLength is set before the request stream is opened.
                    request.Method = "POST"; request.ContentType = "application/json"; request.ContentLength = body.Length;
                    using (Stream stream = request.GetRequestStream()) stream.Write(body, 0, body.Length);
                }
                // On success the API's response body becomes the tool text unchanged.
                using (var response = (HttpWebResponse)request.GetResponse()) return Result(ReadBody(response), false);
            }
            catch (WebException e)
            {
                // An HTTP error status comes with a response object, while a connection failure
                // comes without one.
                var response = e.Response as HttpWebResponse;
                if (response == null) return Result(WindowClosed, true);
                // An error status still returns the body, now with isError true, so the API's own
                // message reaches the agent.
                using (response) return Result(ReadBody(response), true);
            }
        }

        static string ReadBody(HttpWebResponse response)
        {
            // Decodes as UTF-8 regardless of any charset the response declares.
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) return reader.ReadToEnd();
        }
    }
}
