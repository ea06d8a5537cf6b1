/*
 * Checks how ZenviVioConfig merges two config.toml files: a program file written beside the test
 * assembly, which holds the repo section and default settings, and a user file in a temporary
 * XDG_DATA_HOME folder, which holds the user's settings. It also checks how RepoConfig reads
 * endpoints from run.toml in that user folder. For each test, the constructor writes the program
 * file and moves the current directory away, and Dispose puts back the directory, the file and the
 * environment variable. Tests that change this process-wide state join one non-parallel
 * collection.
 */
using System;
using System.IO;
using Xunit;
using ZenviVio.Configuration;
using ZenviVio.DataModel;

namespace ZenviVio.Tests
{
    /// <summary>
    /// Shares the non-parallel Environment collection with the repo client tests, because both
    /// change XDG_DATA_HOME, the current directory and files in the program folder.
    /// </summary>
    [Collection(EnvironmentCollection.Name)]
    public class ConfigurationTests : IDisposable
    {
        /// <summary>
        /// Its NumberOfVirtualReaders (10) differs from the user file's value (4), so each
        /// assertion shows which source a value came from.
        /// </summary>
        private const string ProgramConfig = @"
[repo]
Autostart = true
File = 'ZenviVioRepo.exe'
Path = 'C:\Program Files\ZenviVio'

[settings]
AutoAcceptOTT = false
NumberOfVirtualReaders = 10
HideWindowAfterSuccessfullSign = true
CheckCertsRegistarationInOS = true
VerifyIfDataIsUpToDate = false
AutoCommitTime = 3
";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own fresh user folder
        /// with XDG_DATA_HOME pointing at it.
        /// </summary>
        private readonly UserFolder _user = new UserFolder();
        /// <summary>
        /// The program file goes in the assembly's base directory, not the current directory, which
        /// the constructor then changes.
        /// </summary>
        private readonly string _programFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.toml");
        /// <summary>
        /// Captured before the constructor changes the directory, so Dispose can go back to it.
        /// </summary>
        private readonly string _workingDirectory = Directory.GetCurrentDirectory();

        public ConfigurationTests()
        {
            File.WriteAllText(_programFile, ProgramConfig);
            // A tray program started at log-in does not start in its own folder.
            Directory.SetCurrentDirectory(Path.GetTempPath());
        }

        /// <summary>
        /// Restores the working directory before deleting the program file, then removes the user
        /// folder and the XDG_DATA_HOME change.
        /// </summary>
        public void Dispose()
        {
            Directory.SetCurrentDirectory(_workingDirectory);
            File.Delete(_programFile);
            _user.Dispose();
        }

        [Fact]
        public void LoadTakesUserSettingsAndProgramRepoSectionAndSaveRoundTrips()
        {
            // The user file has no repo section, and it adds keys that the program file lacks.
            _user.Write("config.toml", @"
[settings]
AutoAcceptOTT = true
NumberOfVirtualReaders = 4
HideWindowAfterSuccessfullSign = false
CheckCertsRegistarationInOS = false
VerifyIfDataIsUpToDate = true
AutoCommitTime = 7
SessionOTT = true
EnableTransactionAllKeys = true
MinMultisignVersion = '2.1'
");
            var config = new ZenviVioConfig();
            config.Load();

            // The repo values can only come from the program file, because the user file has no
            // repo section.
            Assert.True(config.Autostart);
            Assert.Equal("ZenviVioRepo.exe", config.RepoFile);
            Assert.Equal(@"C:\Program Files\ZenviVio", config.RepoPath);
            Assert.True(config.Settings.AutoAcceptOTT);
            Assert.Equal(4, config.Settings.NumberOfVirtualReaders);
            Assert.Equal(7, config.Settings.AutoCommitTime);
            Assert.True(config.Settings.SessionOTT);

            // Every field differs from the loaded value, so the reload shows which fields Save
            // actually persisted.
            config.UpdateSettings(new Settings
            {
                AutoAcceptOTT = false,
                CheckCertsRegistarationInOS = true,
                HideWindowAfterSuccessfullSign = true,
                NumberOfVirtualReaders = 2,
                VerifyIfDataIsUpToDate = false,
                SessionOTT = false,
                AutoCommitTime = 5,
                EnableTransactionAllKeys = false,
                MinMultisignVersion = "9.9"
            });
            config.Save();

            var reloaded = new ZenviVioConfig();
            reloaded.Load();
            var s = reloaded.Settings;
            // Compares seven fields as one tuple, so a failure shows all of them together.
            Assert.Equal((false, true, true, 2, false, false, 5),
                (s.AutoAcceptOTT, s.CheckCertsRegistarationInOS, s.HideWindowAfterSuccessfullSign, s.NumberOfVirtualReaders,
                 s.VerifyIfDataIsUpToDate, s.SessionOTT, s.AutoCommitTime));
            // These two keep the user file's values (true and "2.1") even though UpdateSettings
            // passed false and "9.9".
            Assert.True(s.EnableTransactionAllKeys);
            Assert.Equal("2.1", s.MinMultisignVersion);
        }

        [Fact]
        public void BrokenUserFileFallsBackToProgramSettingsAndAbsentSessionOttIsReset()
        {
            // The section header is never closed, so the file cannot be parsed as TOML.
            _user.Write("config.toml", "[settings\nAutoAcceptOTT = ");
            var config = new ZenviVioConfig();
            // Values are preset before Load to show that Load replaces them: readers 1 becomes 10
            // from the program file, and SessionOTT becomes false because the program file has no
            // such key.
            config.Settings.SessionOTT = true;
            config.Settings.NumberOfVirtualReaders = 1;

            config.Load();

            Assert.Equal(10, config.Settings.NumberOfVirtualReaders);
            Assert.False(config.Settings.VerifyIfDataIsUpToDate);
            Assert.False(config.Settings.SessionOTT);
            Assert.True(config.Autostart);
        }

        [Fact]
        public void AutostartWithoutKeyInRepoSectionIsFalse()
        {
            // Overwrites the program file from the constructor with a repo section that lacks the
            // Autostart key.
            File.WriteAllText(_programFile, "[repo]\nFile = 'ZenviVioRepo.exe'\n");
            var config = new ZenviVioConfig();
            config.Load();

            Assert.False(config.Autostart);
        }

        [Fact]
        public void RepoConfigReadsEndpointsAndThrowsOnMalformedFile()
        {
            var repo = new RepoConfig();
            // Exists is checked before and after run.toml is written on the same instance, without
            // calling Load, so it reflects the file as it is now.
            Assert.False(repo.Exists);
            _user.Write("run.toml", "[server]\npid = 4242\nip = '127.0.0.1'\nport = 5555\n[publisher]\nip = '127.0.0.2'\nport = 5556\n");
            Assert.True(repo.Exists);

            repo.Load();

            Assert.Equal(4242, repo.Pid);
            Assert.Equal("tcp://127.0.0.1:5555", repo.TcpRpcAddress);
            Assert.Equal("tcp://127.0.0.2:5556", repo.TcpBroadcastAddress);

            // A string where pid expects a number; ThrowsAny accepts any exception type.
            _user.Write("run.toml", "[server]\npid = 'x'\n");
            Assert.ThrowsAny<Exception>(() => new RepoConfig().Load());
        }
    }
}
