namespace ZenviVio.RepoClient {
  public static class RepoPath {
    /// <summary>
    /// Joins two node paths with one "/": "/cards" and "12" give "/cards/12".
    /// </summary>
    public static string Combine(string a, string b) {
      return a.TrimEnd('/') + "/" + b.TrimStart('/');
    }
  }
}
