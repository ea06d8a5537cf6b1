using System;
using System.IO;
using Xunit;

namespace ZenviVio.Tests
{
    /// <summary>
    /// Tests that change the environment or the program folder's files run one at a time.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class EnvironmentCollection
    {
        public const string Name = "Environment";
    }

    /// <summary>
    /// Points XDG_DATA_HOME (the user folder on Linux) at a fresh temporary folder and creates
    /// the program's user folder in it.
    /// </summary>
    public sealed class UserFolder : IDisposable
    {
        private readonly string _root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zenvivio-" + Guid.NewGuid().ToString("N"));
        private readonly string _previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

        public UserFolder()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _root);
            Directory.CreateDirectory(Path);
        }

        public string Path => System.IO.Path.Combine(_root, ZenviVio.Configuration.ConfigurationBase.ZenviVioUserFolder);

        public void Write(string fileName, string content) => File.WriteAllText(System.IO.Path.Combine(Path, fileName), content);

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", _previous);
            Directory.Delete(_root, true);
        }
    }
}
