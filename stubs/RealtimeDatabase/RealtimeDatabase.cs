// Stand-in for the Firebase Realtime Database server, which can't be had here. It keeps the tree in
// memory and serves the database's REST protocol on <path>.json: GET reads a node (null where it is
// missing), PUT sets it, POST adds a child under a new key that sorts in time order and answers
// {"name":"<key>"}, DELETE removes it. A GET that accepts text/event-stream gets "put" events: the
// node's value first, then one each time the node or something under it changes.
using System.Text.Json.Nodes;
using System.Threading.Channels;

public static class RealtimeDatabase
{
    public static WebApplication Create(string[] args)
    {
        var app = WebApplication.CreateBuilder(args).Build();
        var root = new JsonObject();
        var listeners = new List<(string[] Keys, Channel<string> Events)>();
        long pushCount = 0;

        app.Run(async context =>
        {
            var request = context.Request;
            var path = request.Path.Value;
            if (!path.EndsWith(".json"))
            {
                context.Response.StatusCode = 404;
                return;
            }
            // The tree's root stands under the key "" of the root object.
            string[] keys = ["", .. path[..^5].Split('/', StringSplitOptions.RemoveEmptyEntries)];
            string body = await new StreamReader(request.Body).ReadToEndAsync();
            string answer;
            Channel<string> events = null;
            lock (root)
            {
                switch (request.Method)
                {
                    case "GET" when request.Headers.Accept.ToString().Contains("text/event-stream"):
                        events = Channel.CreateUnbounded<string>();
                        events.Writer.TryWrite(Put("/", Find(root, keys)));
                        listeners.Add((keys, events));
                        answer = null;
                        break;
                    case "GET":
                        answer = Find(root, keys)?.ToJsonString() ?? "null";
                        break;
                    case "PUT":
                        Set(root, keys, JsonNode.Parse(body));
                        answer = body;
                        break;
                    case "POST":
                        string key = $"-{DateTime.UtcNow:yyyyMMddHHmmssfff}{++pushCount:D8}";
                        keys = [.. keys, key];
                        Set(root, keys, JsonNode.Parse(body));
                        answer = new JsonObject { ["name"] = key }.ToJsonString();
                        break;
                    case "DELETE":
                        Set(root, keys, null);
                        answer = "null";
                        break;
                    default:
                        context.Response.StatusCode = 405;
                        return;
                }
                if (request.Method != "GET")
                {
                    Notify(root, listeners, keys);
                }
            }
            if (events == null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(answer);
                return;
            }
            context.Response.ContentType = "text/event-stream";
            try
            {
                await foreach (string e in events.Reader.ReadAllAsync(context.RequestAborted))
                {
                    await context.Response.WriteAsync(e);
                    await context.Response.Body.FlushAsync();
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                lock (root)
                {
                    listeners.RemoveAll(l => l.Events == events);
                }
            }
        });
        return app;
    }

    static JsonNode Find(JsonNode node, IEnumerable<string> keys)
    {
        foreach (string key in keys)
        {
            node = (node as JsonObject)?[key];
        }
        return node;
    }

    /// <summary>
    /// Sets the value at the keys, making the objects on the way; null removes it.
    /// </summary>
    static void Set(JsonObject root, string[] keys, JsonNode value)
    {
        JsonObject parent = root;
        foreach (string key in keys[..^1])
        {
            if (parent[key] is not JsonObject next)
            {
                if (value == null)
                {
                    return;
                }
                parent[key] = next = new JsonObject();
            }
            parent = next;
        }
        if (value == null)
        {
            parent.Remove(keys[^1]);
        }
        else
        {
            parent[keys[^1]] = value;
        }
    }

    /// <summary>
    /// Tells each listener at or under the changed node the listener's whole value, and each listener
    /// above it the changed child's value under the child's key.
    /// </summary>
    static void Notify(JsonObject root, List<(string[] Keys, Channel<string> Events)> listeners, string[] changed)
    {
        foreach (var (keys, events) in listeners)
        {
            int common = keys.Zip(changed).TakeWhile(pair => pair.First == pair.Second).Count();
            if (common == keys.Length && changed.Length > keys.Length)
            {
                string child = changed[keys.Length];
                events.Writer.TryWrite(Put("/" + child, Find(root, [.. keys, child])));
            }
            else if (common == Math.Min(keys.Length, changed.Length))
            {
                events.Writer.TryWrite(Put("/", Find(root, keys)));
            }
        }
    }

    static string Put(string path, JsonNode data)
    {
        return $"event: put\ndata: {new JsonObject { ["path"] = path, ["data"] = data?.DeepClone() }.ToJsonString()}\n\n";
    }
}
