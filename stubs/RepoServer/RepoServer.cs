// Stand-in for the ZenviVio repository service, which is a separate program outside this project.
// It replaces the service's store and nothing more (it talks to no provider and no phone): a tree
// of JSON nodes in memory, answered over JSON-RPC on a NetMQ ResponseSocket, with a change notice
// on a PublisherSocket after every write. Usage: RepoServer [seed.json] [rpcPort publisherPort]
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using NetMQ;
using NetMQ.Sockets;
using ZenviVio.Configuration;

namespace ZenviVio.Stubs;

public sealed class RepoServer : IDisposable
{
    private sealed class Node
    {
        public JsonNode? Data;
        public SortedDictionary<string, Node> Children = new(StringComparer.Ordinal);

        public Node Clone() => new()
        {
            Data = Data?.DeepClone(),
            Children = new(Children.ToDictionary(c => c.Key, c => c.Value.Clone()), StringComparer.Ordinal)
        };
    }

    private sealed class RpcError(long code, string message) : Exception(message)
    {
        public long Code { get; } = code;
    }

    private Node _root = new();
    private readonly ResponseSocket _rpc = new();
    private readonly PublisherSocket _publisher = new();
    private readonly NetMQPoller _poller;
    private readonly string _runFile;

    public int RpcPort { get; }
    public int PublisherPort { get; }

    /// <summary>
    /// Binds both sockets on 127.0.0.1 (port 0 takes a free one), writes run.toml where RepoConfig
    /// reads it and starts answering on a thread of its own.
    /// </summary>
    public RepoServer(string? seedFile = null, int rpcPort = 0, int publisherPort = 0)
    {
        // The seed maps node paths to their data: { "/cards/1": { "label": "..." }, ... }.
        if (seedFile != null)
        {
            foreach (var (path, data) in JsonNode.Parse(File.ReadAllText(seedFile))!.AsObject())
            {
                Make(path).Data = data?.DeepClone();
            }
        }
        RpcPort = Bind(_rpc, rpcPort);
        PublisherPort = Bind(_publisher, publisherPort);
        _rpc.ReceiveReady += (_, e) => e.Socket.SendFrame(Handle(e.Socket.ReceiveFrameString()));
        _poller = new NetMQPoller { _rpc };

        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), ConfigurationBase.ZenviVioUserFolder);
        Directory.CreateDirectory(folder);
        _runFile = Path.Combine(folder, "run.toml");
        File.WriteAllText(_runFile, $"[server]\npid = {Environment.ProcessId}\nip = \"127.0.0.1\"\nport = {RpcPort}\n\n" +
            $"[publisher]\nip = \"127.0.0.1\"\nport = {PublisherPort}\n");
        _poller.RunAsync();
    }

    public static void Main(string[] args)
    {
        string? seed = null;
        var ports = new List<int>();
        foreach (var arg in args)
        {
            if (int.TryParse(arg, out var port)) ports.Add(port); else seed = arg;
        }
        using var server = new RepoServer(seed, ports.ElementAtOrDefault(0), ports.ElementAtOrDefault(1));
        Console.WriteLine($"Repository stand-in: requests on tcp://127.0.0.1:{server.RpcPort}, " +
            $"notices on tcp://127.0.0.1:{server.PublisherPort}; Ctrl+C stops it.");
        using var stop = new ManualResetEventSlim();
        using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, c => { c.Cancel = true; stop.Set(); });
        using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; stop.Set(); });
        stop.Wait();
    }

    public void Dispose()
    {
        _poller.Stop();
        _poller.Dispose();
        _rpc.Dispose();
        _publisher.Dispose();
        File.Delete(_runFile);
    }

    private static int Bind(NetMQSocket socket, int port)
    {
        if (port == 0)
        {
            return socket.BindRandomPort("tcp://127.0.0.1");
        }
        socket.Bind($"tcp://127.0.0.1:{port}");
        return port;
    }

    /// <summary>
    /// Answers one request, or a batch as an array. A batch is applied whole or not at all, and
    /// its notices are sent only when it is applied.
    /// </summary>
    private string Handle(string text)
    {
        var changes = new List<(string Subject, string Type)>();
        JsonNode reply;
        try
        {
            var request = JsonNode.Parse(text);
            if (request is JsonArray batch)
            {
                var snapshot = _root.Clone();
                var replies = new JsonArray(batch.Select(item => (JsonNode?)Answer(item, changes)).ToArray());
                if (replies.Any(r => r?["error"] != null))
                {
                    _root = snapshot;
                    changes.Clear();
                }
                reply = replies;
            }
            else
            {
                reply = Answer(request, changes);
            }
        }
        catch (JsonException ex)
        {
            reply = Reply(null, "error", new JsonObject { ["code"] = -32700, ["description"] = ex.Message });
        }
        foreach (var (subject, type) in changes)
        {
            var notice = new JsonObject
            {
                ["jsonrpc"] = "2.0",
                ["method"] = "change",
                ["params"] = new JsonObject { ["subject"] = subject, ["typeOfChange"] = type }
            };
            _publisher.SendFrame(notice.ToJsonString());
        }
        return reply.ToJsonString();
    }

    private JsonObject Answer(JsonNode? request, List<(string, string)> changes)
    {
        var id = request?["id"]?.DeepClone();
        try
        {
            var method = (string?)request?["method"];
            var subject = (string?)request?["params"]?["subject"] ?? throw new RpcError(-32602, "The request names no subject.");
            var data = request?["params"]?["data"]?.DeepClone();
            var result = new JsonObject { ["subject"] = subject };
            switch (method)
            {
                case "create":
                    if (Find(subject) != null) throw new RpcError(409, $"Node {subject} already exists.");
                    Make(subject).Data = data;
                    result["data"] = data?.DeepClone();
                    changes.Add((subject, "creation"));
                    break;
                case "read":
                    result["data"] = Existing(subject).Data?.DeepClone();
                    break;
                case "update":
                    Existing(subject).Data = data;
                    result["data"] = data?.DeepClone();
                    changes.Add((subject, "update"));
                    break;
                case "patch":
                    var patched = Existing(subject);
                    if (patched.Data is JsonObject target && data is JsonObject fields)
                    {
                        foreach (var (name, value) in fields) target[name] = value?.DeepClone();
                    }
                    else
                    {
                        patched.Data = data;
                    }
                    result["data"] = patched.Data?.DeepClone();
                    changes.Add((subject, "update"));
                    break;
                case "delete":
                    result["data"] = Existing(subject).Data?.DeepClone();
                    var segments = Segments(subject);
                    Find("/" + string.Join("/", segments[..^1]))!.Children.Remove(segments[^1]);
                    changes.Add((subject, "removal"));
                    break;
                case "read_node":
                    var node = Existing(subject);
                    result["data"] = node.Data?.DeepClone();
                    result["references"] = new JsonArray(node.Children.Keys.Select(k => (JsonNode?)k).ToArray());
                    break;
                case "new_node_id":
                    var ids = Existing(subject).Children.Keys.Select(k => long.TryParse(k, out var n) ? n : 0);
                    result["data"] = (ids.DefaultIfEmpty(0).Max() + 1).ToString();
                    break;
                default:
                    throw new RpcError(-32601, $"Unknown method {method}.");
            }
            return Reply(id, "result", result);
        }
        catch (RpcError ex)
        {
            return Reply(id, "error", new JsonObject { ["code"] = ex.Code, ["description"] = ex.Message });
        }
    }

    private static JsonObject Reply(JsonNode? id, string kind, JsonObject content) =>
        new() { ["jsonrpc"] = "2.0", ["id"] = id, [kind] = content };

    private static string[] Segments(string path) => path.Split('/', StringSplitOptions.RemoveEmptyEntries);

    private Node? Find(string path)
    {
        var node = _root;
        foreach (var segment in Segments(path))
        {
            if (!node.Children.TryGetValue(segment, out node)) return null;
        }
        return node;
    }

    private Node Existing(string path) => Find(path) ?? throw new RpcError(404, $"Node {path} does not exist.");

    /// <summary>
    /// Finds the node, creating it and its missing parents.
    /// </summary>
    private Node Make(string path)
    {
        var node = _root;
        foreach (var segment in Segments(path))
        {
            if (!node.Children.TryGetValue(segment, out var child))
            {
                node.Children[segment] = child = new Node();
            }
            node = child;
        }
        return node;
    }
}
