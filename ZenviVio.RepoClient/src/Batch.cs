/*
 * Collects repository writes so they can go out together. Each append wraps a path and its data in
 * a JSON-RPC request, tags it with the next id from the shared IIdSource and marks the batch as
 * writing. CollectResponse gathers the replies, which the caller then reads from Responses.
 */
using System.Collections.Generic;

namespace ZenviVio.RepoClient {
  public interface IBatch {
    List<object> Requests { get; }
    bool ReadOnly { get; }
    void CollectResponse(GenericResponse response);
    IBatch AppendCreate<T>(string path, T data) where T : class;
    IBatch AppendUpdate<T>(string path, T data) where T : class;
    IBatch AppendDelete<T>(string path, T data) where T : class;
  }

  /// <summary>
  /// Requests sent together as one JSON array; each takes the next id of its source.
  /// </summary>
  public class Batch : IBatch {
    private readonly IIdSource _ids;

    public Batch(IIdSource ids) {
      _ids = ids;
    }

    public List<object> Requests { get; } = new List<object>();

    /// <summary>
    /// True while the batch holds no write.
    /// </summary>
    public bool ReadOnly { get; private set; } = true;

    public List<GenericResponse> Responses { get; } = new List<GenericResponse>();

    public void CollectResponse(GenericResponse response) {
      Responses.Add(response);
    }

    public IBatch AppendCreate<T>(string path, T data) where T : class => Append(RepoCommand.Create, path, data);

    public IBatch AppendUpdate<T>(string path, T data) where T : class => Append(RepoCommand.Update, path, data);

    public IBatch AppendDelete<T>(string path, T data) where T : class => Append(RepoCommand.Delete, path, data);

    private IBatch Append<T>(RepoCommand method, string path, T data) {
      var cmd = new CommandData<T> { Subject = path, Data = data };
      // The id is drawn from the source when the request is appended, so request order follows the
      // order of the GetNextId calls. The id goes on the wire as its decimal string.
      Requests.Add(new Request<T>(method, cmd, _ids.GetNextId().ToString()));
      // Every append path clears the flag and nothing sets it back, so only a batch with no
      // requests stays read-only.
      ReadOnly = false;
      return this;
    }
  }
}
