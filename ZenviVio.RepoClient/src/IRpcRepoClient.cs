using ZenviVio.DataModel;
using System.Linq;

namespace ZenviVio.RepoClient {
  public interface IIdSource {
    int GetNextId();
  }

  /// <summary>
  /// What the tray program calls on its repository client.
  /// </summary>
  public interface IRpcRepoClient {
    T Create<T>(string subject, T data) where T : class;
    T Read<T>(string subject) where T : class;
    T Update<T>(string subject, T data) where T : class;
    T Patch<T>(string subject, T data) where T : class;
    T Delete<T>(string subject) where T : class;
    T Call<T>(RepoCommand cmd, string subject, T data) where T : class;
    (string, Reference[]) GetNode(string subject);
    IBatch StartBatch();
    void ExecuteBatch(IBatch batch);
  }

  /// <summary>
  /// Store queries written on GetNode and Read.
  /// </summary>
  public static class RepoQueries {
    public static Provider[] GetProviders(this IRpcRepoClient client) => client.GetChildren<Provider>("/providers");

    public static Card[] GetCards(this IRpcRepoClient client) => client.GetChildren<Card>("/cards");

    public static Reader[] GetReaders(this IRpcRepoClient client) => client.GetChildren<Reader>("/readers");

    public static Signature[] GetSignatures(this IRpcRepoClient client, SignTransaction transaction) {
      return transaction.Signatures.Select(s => client.Read<Signature>(s.Reference)).ToArray();
    }

    /// <summary>
    /// A node exists when read_node answers without an error; a missing reply still throws.
    /// </summary>
    public static bool Exists(this IRpcRepoClient client, string path) {
      try {
        client.GetNode(path);
        return true;
      } catch (JsonRpcException) {
        return false;
      }
    }

    /// <summary>
    /// The id the store issues for a new child of path; null when the store refuses.
    /// </summary>
    public static string GetNewNodeId(this IRpcRepoClient client, string path) {
      return client.Call<string>(RepoCommand.NewNodeId, path, null);
    }

    private static T[] GetChildren<T>(this IRpcRepoClient client, string path) where T : class {
      var (_, references) = client.GetNode(path);
      return references.Select(r => client.Read<T>(RepoPath.Combine(path, r.Name))).ToArray();
    }
  }
}
