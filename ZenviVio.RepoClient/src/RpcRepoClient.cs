/*
 * Talks to a repository service over NetMQ: requests go out on a RequestSocket and wait for their
 * reply, while change broadcasts arrive on a SubscriberSocket that a background poller reads and
 * passes to the SubscriberHandler event. Initialize must run before Connect, since Connect uses
 * the sockets and monitors it creates. Typed calls and batches build requests with a fresh id,
 * serialize them with one shared set of options, send them through CallRaw and unwrap the result
 * or error.
 */
using ZenviVio.DataModel;
using NLog;
using NetMQ;
using NetMQ.Monitoring;
using NetMQ.Sockets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVio.RepoClient {
  public class RpcRepoClient : IRpcRepoClient, IIdSource, IDisposable {
    public delegate void SubscriberDelegate(RepositoryChange change);
    /// <summary>
    /// Request id counter shared by single calls and batches.
    /// </summary>
    private int _id;
    private RequestSocket _socket;
    private SubscriberSocket _subscriber;
    private NetMQPoller _poller;

    /// <summary>
    /// Every serialize and deserialize uses these options: enums are written as strings by the
    /// custom converter, and null properties are left out.
    /// </summary>
    public RpcRepoClient() {
      _options = new JsonSerializerOptions {
        WriteIndented = true,
        Converters = { new CustomJsonStringEnumConverter() },
        IgnoreNullValues = true
      };
    }

    /// <summary>
    /// Pre-increment, so the first id is 1, then 2, and so on.
    /// </summary>
    public virtual int GetNextId() {
      return ++_id;
    }

    public IBatch StartBatch() => new Batch(this);

    /// <summary>
    /// The whole batch goes out as one JSON array in one frame. For a batch that is not read-only,
    /// the first error stops processing, so responses after it are not collected. A read-only batch
    /// skips errored items instead.
    /// </summary>
    public void ExecuteBatch(IBatch batch) {
      var jsonRequest = JsonSerializer.Serialize(batch.Requests, _options);
      var jsonRsp = CallRaw(jsonRequest);
      var responses = JsonSerializer.Deserialize<GenericResponse[]>(jsonRsp, _options);
      if (responses == null || responses.Length == 0) {
        throw new RepoException("No response received!");
      }
      foreach (var item in responses) {
        if (!batch.ReadOnly && item.Error != null) {
          throw new JsonRpcException(item.Error);
        }

        if (item.Error == null) {
          batch.CollectResponse(item);
        }
      }
    }

    private bool disposedValue;
    private readonly JsonSerializerOptions _options;
    private string _rpcConnectionString;
    private string _subConnectionString;



    private SocketMonitor _rpcMonitor;
    private SocketMonitor _subscriberMonitor;


    public ISocketMonitor RpcMonitor { get { return _rpcMonitor; } }
    public ISocketMonitor SubscriberMonitor { get { return _subscriberMonitor; } }


    public event SubscriberDelegate SubscriberHandler;

    public void Initialize(string rpcConnectionString, string subConnectionString) {
      _rpcConnectionString = rpcConnectionString;
      _subConnectionString = subConnectionString;

      _socket = new RequestSocket();
      _subscriber = new SubscriberSocket();
      _subscriber.ReceiveReady += _subscriber_ReceiveReady;

      // The monitors only watch their sockets once Connect starts them.
      _rpcMonitor = new SocketMonitor(_socket, "inproc://#RpcMonitor");
      _subscriberMonitor = new SocketMonitor(_subscriber, "inproc://#SubscriberMonitor");

    }

    public void Connect() {
      _subscriber.Connect(_subConnectionString);
      // An empty prefix subscribes to every topic.
      _subscriber.Subscribe("");
      _rpcMonitor.Start();
      // Connected only once its monitor is attached, which reports nothing that came before.
      _socket.Connect(_rpcConnectionString);
      _subscriberMonitor.Start();
      // The poller runs on its own thread, so SubscriberHandler handlers run there rather than on
      // the caller's thread.
      _poller = new NetMQPoller { _subscriber };
      _poller.RunAsync();
    }

    public void Disconnect() {
      _poller?.StopAsync();
      _poller?.Dispose();
      _poller = null;
      _subscriberMonitor?.Dispose();
      _rpcMonitor?.Dispose();
      // The sockets are disconnected here but not disposed; Dispose releases them.
      _subscriber?.Disconnect(_subConnectionString);
      _socket?.Disconnect(_rpcConnectionString);
    }

    /// <summary>
    /// Each frame is parsed as a Broadcast and its Params are passed on. Any parse or handler
    /// exception is swallowed so the poller keeps running.
    /// </summary>
    private void _subscriber_ReceiveReady(object sender, NetMQSocketEventArgs e) {
      try {
        var msg = e.Socket.ReceiveFrameString();
        var json = JsonSerializer.Deserialize<Broadcast>(msg, _options);
        SubscriberHandler?.Invoke(json.Params);
      } catch (Exception) {
      }
    }

    public T Create<T>(string subject, T data) where T : class {
      return Call<T>(RepoCommand.Create, subject, data);
    }
    public T Update<T>(string subject, T data) where T : class {
      return Call<T>(RepoCommand.Update, subject, data);
    }

    public T Patch<T>(string subject, T data) where T : class {
      return Call<T>(RepoCommand.Patch, subject, data);
    }

    public T Delete<T>(string subject) where T : class {
      return Call<T>(RepoCommand.Delete, subject, null);
    }

    public T Read<T>(string subject) where T : class {
      return Call<T>(RepoCommand.Read, subject, null);
    }

    /// <summary>
    /// Unlike Call, RPC errors are thrown here. The raw response JSON is returned, and references
    /// are read only when they came back as a JsonElement; otherwise the array is empty.
    /// </summary>
    public (string, Reference[]) GetNode(string subject) {
      var cmd = new CommandData<object> { Subject = subject, Data = null };
      var req = new Request<object>(RepoCommand.ReadNode, cmd, GetNextId().ToString());
      var jsonRequest = JsonSerializer.Serialize(req, _options);
      var jsonRsp = CallRaw(jsonRequest);
      var rsp = JsonSerializer.Deserialize<Response<CommandData<object>>>(jsonRsp, _options);
      if (rsp.Error != null) {
        throw new JsonRpcException(rsp.Error);
      }
      var refs = new List<Reference>();
      if (rsp.Result.References is JsonElement element) {
        refs.AddRange(JsonUtil.GetReferences(element));
        return (jsonRsp, refs.ToArray());
      }

      return (jsonRsp, refs.ToArray());

    }

    /// <summary>
    /// Any failure, including an RPC error or a timeout, is turned into a null result. A RepoNode
    /// result gets the subject as its NodePath.
    /// </summary>
    public T Call<T>(RepoCommand cmd, string subject, T data) where T : class {
      try {
        var cmdData = new CommandData<T> { Subject = subject, Data = data };
        var req = new Request<T>(cmd, cmdData, GetNextId().ToString());
        var jsonRequest = JsonSerializer.Serialize(req, _options);
        var rspJson = CallRaw(jsonRequest);
        var response = JsonSerializer.Deserialize<Response<CommandData<T>>>(rspJson, _options);
        if (response.Error != null) {
          throw new JsonRpcException(response.Error);
        }
        var repoNode = response.Result.Data as RepoNode;
        if (repoNode != null) {
          repoNode.NodePath = subject;
        }
        return response.Result.Data;
      } catch (Exception) {
        return default;
      }
    }

    /// <summary>
    /// A RequestSocket must strictly alternate send and receive. After a timed-out call, the next
    /// send breaks that rule and throws FiniteStateMachineException. The socket is then replaced by
    /// a new one connected to the same address, and the request is retried once. The new socket has
    /// no monitor attached.
    /// </summary>
    public string CallRaw(string payload) {
      try {
        return CallRawInt(payload);
      } catch (FiniteStateMachineException) {
        _socket?.Dispose();
        _socket = new RequestSocket(_rpcConnectionString);
        return CallRawInt(payload);
      }
    }

    private string CallRawInt(string payload) {


      // Drains any stale replies first, waiting up to 5 seconds per frame, so the next receive
      // matches this request.
      while (_socket.HasIn) {
        _ = _socket.TryReceiveFrameString(TimeSpan.FromSeconds(5), out var _);
      }

      _socket.SendFrame(payload);
      if (!_socket.TryReceiveFrameString(TimeSpan.FromSeconds(5), out var message)) {
        throw new RepoException("Unable to get response in expected time!");
      }
      return message;
    }
    /// <summary>
    /// Monitors are disposed before the sockets they watch, and the poller before the subscriber it
    /// polls.
    /// </summary>
    protected virtual void Dispose(bool disposing) {
      if (!disposedValue) {
        _rpcMonitor?.Dispose();
        _rpcMonitor = null;

        _subscriberMonitor?.Dispose();
        _subscriberMonitor = null;

        _poller?.Dispose();
        _poller = null;

        _subscriber?.Dispose();
        _subscriber = null;

        _socket?.Dispose();
        _socket = null;

        disposedValue = true;
      }
    }

    public void Dispose() {
      Dispose(true);
      GC.SuppressFinalize(this);
    }
  }
}
