// Stand-in for a language-model server (Ollama and OpenAI-compatible APIs).
// It is NOT the real Ollama nor any real OpenAI-compatible service: no model runs here.
// Replies are computed from each request so the mod's HTTP paths can be tried locally:
//  - chat echoes the last user text, calls a tool the user names ("set_throttle {"percent": 30}"),
//    or answers a tool result with that result's text;
//  - embeddings are hashed character n-gram counts, so like phrases score close under cosine.
// Only 127.0.0.1 is served.

using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Encodings.Web;
using System.Text.Json.Nodes;
using System.Threading;

namespace OllamaStandIn
{
    /// <summary>
    /// Serves the Ollama API (/api/tags, /api/chat, /api/generate, /api/embed) and the
    /// OpenAI-compatible API (/v1/models, /v1/chat/completions) on http://127.0.0.1:PORT/.
    /// Requests are handled on background threads; Dispose stops the listener.
    /// </summary>
    public sealed class OllamaServer : IDisposable
    {
        /// <summary>Length of every embedding vector.</summary>
        public const int Dimensions = 256;

        // Quotes and Korean text are written as they are (not \u escapes), like the real servers.
        static readonly JsonSerializerOptions Plain = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

        readonly HttpListener listener = new HttpListener();
        readonly List<string> models = new List<string>();
        readonly string key;
        Thread loop;
        int callCount;
        volatile bool stopped;

        /// <summary>
        /// port 0 picks a free port (read it back from Port); key null or empty means /v1 needs no key.
        /// </summary>
        public OllamaServer(int port, IEnumerable<string> models, string key)
        {
            Port = port > 0 ? port : FreePort();
            foreach (string m in models ?? new string[0])
                if (m != null && m.Trim().Length > 0) this.models.Add(m.Trim());
            this.key = string.IsNullOrEmpty(key) ? null : key;
            listener.Prefixes.Add(BaseUrl + "/");
        }

        public int Port { get; private set; }

        public string BaseUrl { get { return "http://127.0.0.1:" + Port; } }

        public void Start()
        {
            listener.Start();
            loop = new Thread(Accept) { IsBackground = true, Name = "OllamaStandIn" };
            loop.Start();
        }

        public void Dispose()
        {
            if (stopped) return;
            stopped = true;
            try { listener.Close(); }
            catch (ObjectDisposedException) { }
            if (loop != null && loop != Thread.CurrentThread) loop.Join(2000);
        }

        static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        void Accept()
        {
            while (!stopped)
            {
                HttpListenerContext ctx;
                try { ctx = listener.GetContext(); }
                catch (Exception) { if (stopped) return; continue; }
                ThreadPool.QueueUserWorkItem(_ => Handle(ctx));
            }
        }

        // ---- routing ----------------------------------------------------------

        void Handle(HttpListenerContext ctx)
        {
            int status = 200;
            JsonNode reply;
            try
            {
                string path = ctx.Request.Url.AbsolutePath.TrimEnd('/');
                string method = ctx.Request.HttpMethod;
                bool openai = path.StartsWith("/v1/") || path == "/v1";
                if (openai && key != null && ctx.Request.Headers["Authorization"] != "Bearer " + key)
                    throw new HttpError(401, "invalid or missing API key", true);

                if (method == "GET" && path == "/api/tags") reply = Tags();
                else if (method == "GET" && path == "/v1/models") reply = ModelList();
                else if (method == "POST" && path == "/api/chat") reply = OllamaChat(Body(ctx, false));
                else if (method == "POST" && path == "/api/generate") reply = Generate(Body(ctx, false));
                else if (method == "POST" && path == "/api/embed") reply = Embed(Body(ctx, false));
                else if (method == "POST" && path == "/v1/chat/completions") reply = OpenAiChat(Body(ctx, true));
                else throw new HttpError(404, "404 page not found: " + method + " " + path, openai);
            }
            catch (HttpError e)
            {
                status = e.Status;
                reply = e.OpenAi
                    ? new JsonObject { ["error"] = new JsonObject { ["message"] = e.Message, ["type"] = "invalid_request_error", ["code"] = e.Status } }
                    : new JsonObject { ["error"] = e.Message };
            }
            catch (Exception e)
            {
                status = 500;
                reply = new JsonObject { ["error"] = "stand-in failure: " + e.Message };
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToJsonString(Plain));
                ctx.Response.StatusCode = status;
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = bytes.Length;
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception) { }   // client went away or the server is stopping
        }

        sealed class HttpError : Exception
        {
            public readonly int Status;
            public readonly bool OpenAi;
            public HttpError(int status, string message, bool openai) : base(message) { Status = status; OpenAi = openai; }
        }

        static JsonObject Body(HttpListenerContext ctx, bool openai)
        {
            string text;
            using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            try
            {
                var obj = JsonNode.Parse(text) as JsonObject;
                if (obj == null) throw new HttpError(400, "request body must be a JSON object", openai);
                return obj;
            }
            catch (JsonException e) { throw new HttpError(400, "invalid JSON: " + e.Message, openai); }
        }

        /// The model the request names; 404 like the real servers when it is not served.
        string ModelOf(JsonObject body, bool openai)
        {
            string model = Str(body["model"]);
            if (model == null || model.Length == 0) throw new HttpError(400, "model is required", openai);
            if (!models.Contains(model)) throw new HttpError(404, "model \"" + model + "\" not found, try pulling it first", openai);
            return model;
        }

        // ---- endpoints --------------------------------------------------------

        JsonNode Tags()
        {
            var list = new JsonArray();
            foreach (string m in models) list.Add(new JsonObject { ["name"] = m, ["model"] = m });
            return new JsonObject { ["models"] = list };
        }

        JsonNode ModelList()
        {
            var list = new JsonArray();
            foreach (string m in models) list.Add(new JsonObject { ["id"] = m, ["object"] = "model", ["owned_by"] = "stand-in" });
            return new JsonObject { ["object"] = "list", ["data"] = list };
        }

        JsonNode Generate(JsonObject body)
        {
            // The mod only warms the model up with an empty prompt; the prompt is echoed back.
            return new JsonObject { ["model"] = ModelOf(body, false), ["response"] = Str(body["prompt"]) ?? "", ["done"] = true };
        }

        JsonNode Embed(JsonObject body)
        {
            string model = ModelOf(body, false);
            var texts = new List<string>();
            JsonNode input = body["input"];
            if (input is JsonArray)
                foreach (JsonNode n in (JsonArray)input) texts.Add(Str(n) ?? "");
            else if (input != null) texts.Add(Str(input) ?? "");
            var list = new JsonArray();
            foreach (string t in texts)
            {
                var v = new JsonArray();
                foreach (float f in Embedding(t)) v.Add(f);
                list.Add(v);
            }
            return new JsonObject { ["model"] = model, ["embeddings"] = list };
        }

        JsonNode OllamaChat(JsonObject body)
        {
            string model = ModelOf(body, false);
            var message = new JsonObject { ["role"] = "assistant" };
            string name; JsonObject args;
            string text = Answer(body, out name, out args);
            message["content"] = text ?? "";
            if (name != null)
                message["tool_calls"] = new JsonArray(new JsonObject { ["function"] = new JsonObject { ["name"] = name, ["arguments"] = args } });
            return new JsonObject { ["model"] = model, ["created_at"] = DateTime.UtcNow.ToString("o"), ["message"] = message, ["done"] = true, ["done_reason"] = "stop" };
        }

        JsonNode OpenAiChat(JsonObject body)
        {
            string model = ModelOf(body, true);
            int n = Interlocked.Increment(ref callCount);
            var message = new JsonObject { ["role"] = "assistant" };
            string name; JsonObject args;
            string text = Answer(body, out name, out args);
            message["content"] = text;
            if (name != null)
                message["tool_calls"] = new JsonArray(new JsonObject
                {
                    ["id"] = "call_" + n, ["type"] = "function",
                    ["function"] = new JsonObject { ["name"] = name, ["arguments"] = args.ToJsonString(Plain) }
                });
            var choice = new JsonObject { ["index"] = 0, ["message"] = message, ["finish_reason"] = name != null ? "tool_calls" : "stop" };
            return new JsonObject
            {
                ["id"] = "chatcmpl-standin-" + n, ["object"] = "chat.completion",
                ["created"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), ["model"] = model,
                ["choices"] = new JsonArray(choice)
            };
        }

        // ---- chat -------------------------------------------------------------

        /// Text to answer, or a tool to call (name set, text null).
        /// A last "tool" message is answered with its content; otherwise a tool named in the
        /// last user message is called with the JSON object after its name; otherwise the last
        /// user message is echoed.
        static string Answer(JsonObject body, out string name, out JsonObject args)
        {
            name = null; args = null;
            var messages = body["messages"] as JsonArray ?? new JsonArray();
            if (messages.Count > 0 && Str(messages[messages.Count - 1]?["role"]) == "tool")
                return Content(messages[messages.Count - 1]);
            string user = "";
            for (int i = messages.Count - 1; i >= 0; i--)
                if (Str(messages[i]?["role"]) == "user") { user = Content(messages[i]); break; }

            int at = -1;
            var tools = body["tools"] as JsonArray;
            if (tools != null)
                foreach (JsonNode t in tools)
                {
                    string tool = Str(t?["function"]?["name"]);
                    if (string.IsNullOrEmpty(tool)) continue;
                    int pos = FindName(user, tool);
                    // earliest mention wins; at one spot the longer name wins
                    if (pos >= 0 && (at < 0 || pos < at || (pos == at && tool.Length > name.Length))) { at = pos; name = tool; }
                }
            if (name == null) return user;
            args = ObjectAfter(user, at + name.Length) ?? new JsonObject();
            return null;
        }

        /// Position of the name as a whole word (not inside a longer identifier), or -1.
        static int FindName(string text, string tool)
        {
            for (int p = text.IndexOf(tool, StringComparison.Ordinal); p >= 0; p = text.IndexOf(tool, p + 1, StringComparison.Ordinal))
            {
                int end = p + tool.Length;
                if ((p == 0 || !IsWordChar(text[p - 1])) && (end == text.Length || !IsWordChar(text[end]))) return p;
            }
            return -1;
        }

        static bool IsWordChar(char c) { return c == '_' || (c < 128 && char.IsLetterOrDigit(c)); }

        /// The JSON object that starts at the first non-blank character from index, if any.
        static JsonObject ObjectAfter(string text, int index)
        {
            while (index < text.Length && char.IsWhiteSpace(text[index])) index++;
            if (index >= text.Length || text[index] != '{') return null;
            try
            {
                var reader = new Utf8JsonReader(Encoding.UTF8.GetBytes(text.Substring(index)));
                using (JsonDocument doc = JsonDocument.ParseValue(ref reader))
                    return JsonNode.Parse(doc.RootElement.GetRawText()) as JsonObject;
            }
            catch (JsonException) { return null; }
        }

        /// Message content as text: a string, or the text parts of an OpenAI content array.
        static string Content(JsonNode message)
        {
            JsonNode c = message?["content"];
            if (c is JsonArray)
            {
                var sb = new StringBuilder();
                foreach (JsonNode part in (JsonArray)c) sb.Append(Str(part is JsonObject ? part["text"] : part) ?? "");
                return sb.ToString();
            }
            return Str(c) ?? "";
        }

        static string Str(JsonNode n)
        {
            var v = n as JsonValue;
            if (v == null) return null;
            string s;
            return v.TryGetValue(out s) ? s : v.ToJsonString();
        }

        // ---- embeddings -------------------------------------------------------

        /// Hashed counts of character unigrams, bigrams and trigrams of the lower-cased text
        /// padded with a space; runs of blanks count as one space and every digit as '0',
        /// so "스로틀 60" and "스로틀 50" embed alike. Not normalized (clients normalize).
        public static float[] Embedding(string text)
        {
            var sb = new StringBuilder(" ");
            foreach (char c in (text ?? "").ToLowerInvariant())
            {
                char d = char.IsDigit(c) ? '0' : char.IsWhiteSpace(c) ? ' ' : c;
                if (d == ' ' && sb[sb.Length - 1] == ' ') continue;
                sb.Append(d);
            }
            if (sb[sb.Length - 1] != ' ') sb.Append(' ');
            string s = sb.ToString();
            var v = new float[Dimensions];
            for (int n = 1; n <= 3; n++)
                for (int i = 0; i + n <= s.Length; i++)
                {
                    if (n == 1 && s[i] == ' ') continue;   // the padding alone says nothing
                    v[Hash(s, i, n) % Dimensions] += 1f;
                }
            return v;
        }

        /// FNV-1a over the chars, stable across runs (string.GetHashCode is not).
        static uint Hash(string s, int start, int length)
        {
            uint h = 2166136261;
            for (int i = start; i < start + length; i++)
            {
                h ^= s[i];
                h *= 16777619;
            }
            h ^= (uint)length;
            h *= 16777619;
            return h;
        }
    }

    public static class Program
    {
        const string Usage = "usage: Ollama [--port N] [--models a,b,c] [--key K]";

        public static int Main(string[] args)
        {
            int port = 11434;
            string models = "qwen3:8b,bge-m3", key = null;
            for (int i = 0; i < args.Length; i++)
            {
                string value = i + 1 < args.Length ? args[i + 1] : null;
                if (args[i] == "--port" && value != null && int.TryParse(value, out port) && port > 0 && port < 65536) i++;
                else if (args[i] == "--models" && value != null) { models = value; i++; }
                else if (args[i] == "--key" && value != null) { key = value; i++; }
                else
                {
                    Console.Error.WriteLine(Usage);
                    return 2;
                }
            }

            using (var server = new OllamaServer(port, models.Split(','), key))
            using (var quit = new ManualResetEventSlim(false))
            {
                server.Start();
                Console.CancelKeyPress += (s, e) => { e.Cancel = true; quit.Set(); };
                using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; quit.Set(); }))
                {
                    Console.WriteLine("listening on " + server.BaseUrl);
                    quit.Wait();
                }
                Console.WriteLine("stopping");
            }
            return 0;
        }
    }
}
