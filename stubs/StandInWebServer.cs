// Stand-in for the hosted services behind the code's fixed URLs, which can't be reached here: the
// hosted AI and analytics at https://cartographer-api.example, the licence API and its analytics at
// https://licensing.example, and an OpenAI-compatible chat-completions endpoint for BYOK mode. It is
// an HttpListener on 127.0.0.1, and a WebRequest prefix redirect sends the fixed URLs to it. Every
// answer is computed from the request. The licence API refuses every call, always.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace TELSANIA.StandIns
{
    /// <summary>
    /// One server is built lazily on a free loopback port and handles each redirected request on a
    /// pool thread. Answer chooses a reply by path, keeps analytics events under a lock so
    /// AnalyticsEvents can copy them, and builds AI text only from the request. Hosted summaries
    /// use the request's fields, while BYOK and free prompts go through FromPrompt; both reach
    /// Describe, so the two modes give the same wording.
    /// </summary>
    public sealed class StandInWebServer
    {
        private static readonly Lazy<StandInWebServer> SharedServer = new Lazy<StandInWebServer>(() => new StandInWebServer());
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Dictionary<string, object>> _events = new List<Dictionary<string, object>>();

        /// <summary>The one server of this process, started with its redirect on first use.</summary>
        public static StandInWebServer Shared => SharedServer.Value;

        /// <summary>The server's own address, for a BYOK endpoint setting.</summary>
        public string BaseUrl { get; }

        private StandInWebServer()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            BaseUrl = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(BaseUrl);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();

            WebRequest.RegisterPrefix("https://cartographer-api.example/", new Redirect(BaseUrl));
            WebRequest.RegisterPrefix("https://licensing.example/", new Redirect(BaseUrl));
        }

        /// <summary>Copies of the analytics events received so far, oldest first.</summary>
        public List<Dictionary<string, object>> AnalyticsEvents()
        {
            lock (_events) return _events.ToList();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); }
                catch (HttpListenerException) { return; }
                ThreadPool.QueueUserWorkItem(_ => Answer(context));
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            string path = context.Request.Url.AbsolutePath;

            int status = 200;
            object answer;
            if (path.StartsWith("/api/license/", StringComparison.OrdinalIgnoreCase))
            {
                status = 403;
                answer = new { valid = false, error = "LICENSE_INVALID", message = "This licence key is not valid for this organization." };
            }
            else if (path.Equals("/api/analytics/event", StringComparison.OrdinalIgnoreCase))
            {
                lock (_events) _events.Add(Json.Deserialize<Dictionary<string, object>>(body));
                answer = new { received = true };
            }
            else if (path.Equals("/api/ai/summarize", StringComparison.OrdinalIgnoreCase))
            {
                var request = Json.Deserialize<Dictionary<string, object>>(body);
                if (request.ContainsKey("componentName"))
                    answer = new { summary = Describe(Field(request, "componentType"), Field(request, "componentName"), Field(request, "entityName"), Field(request, "triggerEvent"), Field(request, "rawMetadata")) };
                else
                    answer = new { content = FromPrompt(Field(request, "prompt")) };
            }
            else if (path.EndsWith("/chat/completions", StringComparison.OrdinalIgnoreCase))
            {
                // Any non-empty Authorization or api-key header is accepted, unlike OpenAI, which
                // answers 401 to a key it does not recognise.
                if (string.IsNullOrEmpty(context.Request.Headers["Authorization"]) && string.IsNullOrEmpty(context.Request.Headers["api-key"]))
                {
                    status = 401;
                    answer = new { error = new { message = "No API key provided." } };
                }
                else
                {
                    var request = Json.Deserialize<Dictionary<string, object>>(body);
                    var messages = ((System.Collections.IEnumerable)request["messages"]).Cast<Dictionary<string, object>>();
                    string prompt = messages.Last(m => Field(m, "role") == "user")["content"].ToString();
                    // The reply has only model and choices, whereas OpenAI's chat completion also
                    // carries id, created and usage, and a finish_reason in each choice.
                    answer = new { model = Field(request, "model"), choices = new[] { new { index = 0, message = new { role = "assistant", content = FromPrompt(prompt) } } } };
                }
            }
            else
            {
                status = 404;
                answer = new { error = "No stand-in for " + path };
            }

            byte[] bytes = Encoding.UTF8.GetBytes(Json.Serialize(answer));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Field(Dictionary<string, object> request, string name)
        {
            return request.TryGetValue(name, out var value) ? value?.ToString() ?? "" : "";
        }

        private static string Describe(string type, string name, string entity, string trigger, string metadata)
        {
            var text = new StringBuilder();
            text.Append("The ").Append(type).Append(" \"").Append(name).Append("\"");
            if (entity.Length > 0) text.Append(" works on the ").Append(entity).Append(" table");
            if (trigger.Length > 0) text.Append(" when ").Append(trigger).Append(" runs");
            text.Append(". Its definition holds ").Append(metadata.Length).Append(" characters.");
            return text.ToString();
        }

        /// <summary>A summary prompt gets a description of its component; any other gets an outline of the prompt.</summary>
        private static string FromPrompt(string prompt)
        {
            var lines = prompt.Split('\n').Select(l => l.Trim()).ToList();
            string Line(string label) => lines.Where(l => l.StartsWith(label + ": ")).Select(l => l.Substring(label.Length + 2)).FirstOrDefault() ?? "";
            if (Line("Component Name").Length > 0)
            {
                int definition = prompt.IndexOf("Raw Metadata / Definition:", StringComparison.Ordinal);
                string metadata = definition < 0 ? "" : prompt.Substring(definition + 26).Trim();
                return Describe(Line("Component Type"), Line("Component Name"), Line("Entity"), Line("Trigger Event"), metadata);
            }

            var outline = new StringBuilder("# ").Append(lines.FirstOrDefault(l => l.Length > 0)).Append("\n");
            foreach (var line in lines.Where(l => l.StartsWith("### ") || l.StartsWith("- ")))
                outline.Append("\n").Append(line);
            return outline.ToString();
        }

        private sealed class Redirect : IWebRequestCreate
        {
            private readonly string _baseUrl;

            public Redirect(string baseUrl)
            {
                _baseUrl = baseUrl;
            }

            public WebRequest Create(Uri uri)
            {
                return WebRequest.CreateDefault(new Uri(_baseUrl + uri.PathAndQuery.TrimStart('/')));
            }
        }
    }
}
