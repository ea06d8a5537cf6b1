using ZenviVio.DataModel;
using Macross.Json.Extensions;
using System;
using System.Linq;
using System.Runtime.Serialization;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ZenviVio.RepoClient {
  /// <summary>
  /// The JSON-RPC method of a request.
  /// </summary>
  public enum RepoCommand {
    [EnumMember(Value = "create")]
    Create,
    [EnumMember(Value = "read")]
    Read,
    [EnumMember(Value = "update")]
    Update,
    [EnumMember(Value = "patch")]
    Patch,
    [EnumMember(Value = "delete")]
    Delete,
    [EnumMember(Value = "read_node")]
    ReadNode,
    [EnumMember(Value = "new_node_id")]
    NewNodeId
  }

  /// <summary>
  /// Writes enums by their EnumMember value.
  /// </summary>
  public class CustomJsonStringEnumConverter : JsonStringEnumMemberConverter {
  }

  public class CommandData<T> {
    [JsonPropertyName("subject")]
    public string Subject { get; set; }

    [JsonPropertyName("data")]
    public T Data { get; set; }

    /// <summary>
    /// The names of the node's children; it arrives as a JsonElement.
    /// </summary>
    [JsonPropertyName("references")]
    public object References { get; set; }
  }

  public class Request<T> {
    public Request(RepoCommand method, CommandData<T> @params, string id) {
      Method = method;
      Params = @params;
      Id = id;
    }

    [JsonPropertyName("jsonrpc")]
    public string JsonRpc => "2.0";

    [JsonPropertyName("method")]
    public RepoCommand Method { get; }

    [JsonPropertyName("params")]
    public CommandData<T> Params { get; }

    [JsonPropertyName("id")]
    public string Id { get; }
  }

  public class Response<T> {
    [JsonPropertyName("id")]
    public string Id { get; set; }

    [JsonPropertyName("result")]
    public T Result { get; set; }

    [JsonPropertyName("error")]
    public Error Error { get; set; }
  }

  /// <summary>
  /// One item of a batch reply.
  /// </summary>
  public class GenericResponse : Response<JsonElement> {
  }

  /// <summary>
  /// A change notice read from the subscriber socket.
  /// </summary>
  public class Broadcast {
    [JsonPropertyName("method")]
    public string Method { get; set; }

    [JsonPropertyName("params")]
    public RepositoryChange Params { get; set; }
  }

  /// <summary>
  /// One child of a node, by its name.
  /// </summary>
  public class Reference {
    public string Name { get; set; }
  }

  public static class JsonUtil {
    public static Reference[] GetReferences(JsonElement references) {
      return references.EnumerateArray().Select(r => new Reference { Name = r.GetString() }).ToArray();
    }
  }

  public class RepoException : Exception {
    public RepoException(string message) : base(message) {
    }
  }

  public class JsonRpcException : RepoException {
    public JsonRpcException(Error error) : base(error.Description) {
      Error = error;
    }

    public Error Error { get; }
  }
}
