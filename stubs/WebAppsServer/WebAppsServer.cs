// Stand-in for the indexing server: an in-memory store seeded from a JSON file, served with
// HttpListener on loopback. It answers the calls of the client library stand-in and prints each
// stored upload and form as one JSON line.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace WebAppsServer
{
    public class WebAppsServer : IDisposable
    {
        public const string DEFAULT_PREFIX = "http://127.0.0.1:5080/";

        private readonly HttpListener _listener = new HttpListener();
        private readonly JObject _store;
        private readonly TextWriter _output;

        public WebAppsServer(JObject seed, string prefix, TextWriter output)
        {
            _store = seed;
            _output = output;
            _listener.Prefixes.Add(prefix);
        }

        public List<JObject> Documents { get; } = new List<JObject>();
        public List<JObject> Forms { get; } = new List<JObject>();

        public static void Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: WebAppsServer.exe SEED.json [PREFIX]");
                Environment.Exit(2);
            }
            var prefix = args.Length > 1 ? args[1] : DEFAULT_PREFIX;
            var server = new WebAppsServer(JObject.Parse(File.ReadAllText(args[0])), prefix, Console.Out);
            server.Start();
            Console.WriteLine("Listening on " + prefix);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext context;
                    try
                    {
                        context = await _listener.GetContextAsync().ConfigureAwait(false);
                    }
                    catch (Exception) when (!_listener.IsListening)
                    {
                        return;
                    }
                    _ = Task.Run(() => Handle(context));
                }
            });
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Handle(HttpListenerContext context)
        {
            int status;
            JToken body;
            try
            {
                lock (_store)
                {
                    (status, body) = Route(context.Request);
                }
            }
            catch (Exception ex)
            {
                (status, body) = Error(400, ex.Message);
            }
            var bytes = Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static (int, JToken) Error(int status, string message) => (status, new JObject { ["message"] = message });

        private (int, JToken) Route(HttpListenerRequest request)
        {
            var user = _store["users"].FirstOrDefault(u => (string)u["apiKey"] == request.Headers["X-Api-Key"]);
            var path = request.Url.AbsolutePath.Trim('/').Split('/').Select(Uri.UnescapeDataString).ToArray();
            var route = request.HttpMethod + " " + string.Join("/", path.Select((p, i) => i == 2 && path.Length > 3 ? "{id}" : p));
            string query(string name) => request.QueryString[name];

            if (route == "GET api/account/current-user")
            {
                return (200, new JObject { ["authenticated"] = user != null, ["name"] = user?["name"] });
            }
            if (user == null)
            {
                return Error(401, "The api key is not known.");
            }

            JObject body = null;
            if (request.HttpMethod == "POST")
            {
                using (var reader = new StreamReader(request.InputStream, Encoding.UTF8))
                {
                    body = JObject.Parse(reader.ReadToEnd());
                }
            }

            switch (route)
            {
                case "GET api/pages":
                    return (200, new JArray(Pages.Select(p => new JObject { ["id"] = p["id"], ["name"] = p["name"] })));
                case "GET api/pages/{id}/metadata-definitions":
                    return FindPage(path[2], page => (200, page["metadataDefinitions"] ?? new JArray()));
                case "GET api/pages/{id}/queue-types":
                    return FindPage(path[2], page => (200, new JArray(page["queueTypes"]
                        .Where(t => query("filter") != "shared" || (bool)t["shared"])
                        .Select(t => new JObject { ["id"] = t["id"], ["name"] = t["name"] }))));
                case "GET api/queue-types/{id}/queues":
                    return FindQueueType(path[2], type => (200, new JArray(type["queues"]
                        .Where(q => query("name") == null || string.Equals((string)q["name"], query("name"), StringComparison.OrdinalIgnoreCase))
                        .Select(QueueJson))));
                case "POST api/queue-types/{id}/queues":
                    return FindQueueType(path[2], type =>
                    {
                        var queue = new JObject { ["id"] = Guid.NewGuid().ToString(), ["name"] = body["name"] };
                        ((JArray)type["queues"]).Add(queue);
                        return (200, QueueJson(queue));
                    });
                case "POST api/documents":
                    var queue_id = (string)body["target"]["QueueId"];
                    if (queue_id != null && !Pages.SelectMany(p => p["queueTypes"]).SelectMany(t => t["queues"]).Any(q => (string)q["id"] == queue_id))
                    {
                        return Error(404, $"Queue '{queue_id}' was not found.");
                    }
                    var document = new JObject
                    {
                        ["id"] = Guid.NewGuid().ToString(),
                        ["fileName"] = body["fileName"],
                        ["size"] = Convert.FromBase64String((string)body["content"]).Length,
                        ["target"] = body["target"],
                        ["metadata"] = body["metadata"],
                        ["notes"] = body["notes"]
                    };
                    return Store("document", Documents, document, new JObject { ["id"] = document["id"] });
                case "POST api/forms":
                    var form = new JObject { ["token"] = Guid.NewGuid().ToString("N") };
                    form.Merge(body);
                    return Store("form", Forms, form, new JObject { ["token"] = form["token"] });
                default:
                    return Error(404, $"No route for {request.HttpMethod} {request.Url.AbsolutePath}.");
            }
        }

        private IEnumerable<JToken> Pages => _store["pages"];

        private static JObject QueueJson(JToken queue) => new JObject { ["id"] = queue["id"], ["name"] = queue["name"] };

        private (int, JToken) FindPage(string id, Func<JToken, (int, JToken)> found)
        {
            var page = Pages.FirstOrDefault(p => (string)p["id"] == id);
            return page == null ? Error(404, $"Page '{id}' was not found.") : found(page);
        }

        private (int, JToken) FindQueueType(string id, Func<JToken, (int, JToken)> found)
        {
            var type = Pages.SelectMany(p => p["queueTypes"]).FirstOrDefault(t => string.Equals((string)t["id"], id, StringComparison.OrdinalIgnoreCase));
            return type == null ? Error(404, $"Queue type '{id}' was not found.") : found(type);
        }

        private (int, JToken) Store(string kind, List<JObject> list, JObject item, JToken answer)
        {
            list.Add(item);
            _output.WriteLine(new JObject { ["stored"] = kind, [kind] = item }.ToString(Formatting.None));
            return (200, answer);
        }
    }
}
