/*
 * Loads the application configuration from two TOML files. The repo section always comes from
 * config.toml beside the executable. The settings section comes from the file of the same name in
 * the user folder when that file exists and parses, and otherwise from the executable's copy.
 * Settings values land in one Settings object, which UpdateSettings overwrites field by field and
 * Save writes back to the user folder as a lone settings table. Load and Save log failures rather
 * than throw, so after a bad file callers keep whatever values were already set.
 */
using Tomlyn;
using Tomlyn.Model;
using Tomlyn.Syntax;

namespace ZenviVio.Configuration
{
    using System.IO;
    using ZenviVio.DataModel;
    using NLog;

    public class ZenviVioConfig : ConfigurationBase
    {

        public const string RepoSection = "repo";
        public const string SettingsSection = "settings";

        /// <summary>
        /// Stays null until Load reads the repo section; the repo properties below then fall back
        /// to false or empty strings.
        /// </summary>
        private TomlTable _repoTbl;


        public override string FileName => "config.toml";

        /// <summary>
        /// Returns false when the table or the key is missing; a value that is not a bool makes the
        /// cast throw.
        /// </summary>
        public bool Autostart => (bool)((_repoTbl?.ContainsKey("Autostart") ?? false) ? _repoTbl["Autostart"] : false);

        public string RepoFile
        {
            get
            {
                if (_repoTbl?.ContainsKey("File") ?? false)
                {
                    return (string)_repoTbl["File"];
                }
                return "";
            }
        }

        public string RepoPath
        {
            get
            {
                if (_repoTbl?.ContainsKey("Path") ?? false)
                {
                    return (string)_repoTbl["Path"];
                }
                return "";
            }
        }

        public Settings Settings { get; } = new Settings();

        /// <summary>
        /// Copies seven fields into the existing Settings instance, so references to it stay valid.
        /// EnableTransactionAllKeys and MinMultisignVersion are not copied.
        /// </summary>
        public void UpdateSettings(Settings settings)
        {
            Settings.AutoAcceptOTT = settings.AutoAcceptOTT;
            Settings.CheckCertsRegistarationInOS = settings.CheckCertsRegistarationInOS;
            Settings.HideWindowAfterSuccessfullSign = settings.HideWindowAfterSuccessfullSign;
            Settings.NumberOfVirtualReaders = settings.NumberOfVirtualReaders;
            Settings.VerifyIfDataIsUpToDate = settings.VerifyIfDataIsUpToDate;
            Settings.SessionOTT = settings.SessionOTT;
            Settings.AutoCommitTime = settings.AutoCommitTime;
        }

        public override void Load()
        {
            try
            {
                var fContent = File.ReadAllText(Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, this.FileName));
                var model = Toml.ToModel(Toml.Parse(fContent));

                // The repo table is taken from the executable's file before the user-folder file
                // is considered, so a user file never changes repo values.
                _repoTbl = (TomlTable)model[RepoSection];

                try 
                {  
                    // A user-folder file replaces the model for the settings section only. If
                    // reading or parsing it fails, the inner catch logs the error and model still
                    // holds the executable's file.
                    if(File.Exists(CreateFullUserPath(FileName)))
                    {
                        fContent = File.ReadAllText(CreateFullUserPath(FileName));
                        model = Toml.ToModel(Toml.Parse(fContent));
                    }
                }
                catch (System.Exception ex)
                {
                    Logger.Error(ex, "Unable to load the configuration file from user folder!");
                }

                if (model?.ContainsKey(SettingsSection) == true)
                {
                    var settingsTbl = (TomlTable)model[SettingsSection];
                    // These five keys are read without a ContainsKey check once the settings
                    // section exists. NumberOfVirtualReaders is unboxed as long first because TOML
                    // integers are stored as long.
                    Settings.AutoAcceptOTT = (bool)settingsTbl["AutoAcceptOTT"];
                    Settings.NumberOfVirtualReaders = (int)(long)settingsTbl["NumberOfVirtualReaders"];
                    Settings.HideWindowAfterSuccessfullSign = (bool)settingsTbl["HideWindowAfterSuccessfullSign"];
                    Settings.CheckCertsRegistarationInOS = (bool)settingsTbl["CheckCertsRegistarationInOS"];
                    Settings.VerifyIfDataIsUpToDate = (bool)settingsTbl["VerifyIfDataIsUpToDate"];

                    if (settingsTbl.ContainsKey("AutoCommitTime"))
                    {
                        Settings.AutoCommitTime = (int)(long)settingsTbl["AutoCommitTime"];
                    }

                    if (settingsTbl.ContainsKey("EnableTransactionAllKeys"))
                    {
                        Settings.EnableTransactionAllKeys = (bool)settingsTbl["EnableTransactionAllKeys"];
                    }

                    // Unlike the other optional keys, a missing SessionOTT resets the value to
                    // false instead of keeping the current one.
                    if (settingsTbl.ContainsKey("SessionOTT"))
                    {
                        Settings.SessionOTT = (bool)settingsTbl["SessionOTT"];
                    }
                    else
                    {
                        Settings.SessionOTT = false;
                    }

                    // A MinMultisignVersion that is not a string fails the cast and becomes an
                    // empty string instead of aborting the load.
                    try
                    {
                        if (settingsTbl.ContainsKey("MinMultisignVersion"))
                        {
                            Settings.MinMultisignVersion = (string)settingsTbl["MinMultisignVersion"];
                        }
                    }
                    catch
                    {
                        Settings.MinMultisignVersion = "";
                    }
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "Unable to load the configuration!");
            }
        }

        public override void Save()
        {
            try
            {
                // The new document holds only the settings table, so the written file carries no
                // repo section; Load still takes that section from the executable's file.
                var settings = new TableSyntax(SettingsSection);

                settings.Items.Add("AutoAcceptOTT", Settings.AutoAcceptOTT);
                settings.Items.Add("NumberOfVirtualReaders", Settings.NumberOfVirtualReaders);
                settings.Items.Add("HideWindowAfterSuccessfullSign", Settings.HideWindowAfterSuccessfullSign);
                settings.Items.Add("CheckCertsRegistarationInOS", Settings.CheckCertsRegistarationInOS);
                settings.Items.Add("SessionOTT", Settings.SessionOTT);
                settings.Items.Add("VerifyIfDataIsUpToDate", Settings.VerifyIfDataIsUpToDate);
                settings.Items.Add("AutoCommitTime", Settings.AutoCommitTime);
                settings.Items.Add("EnableTransactionAllKeys", Settings.EnableTransactionAllKeys);
                settings.Items.Add("MinMultisignVersion", Settings.MinMultisignVersion);

                var doc = new DocumentSyntax();
                doc.Tables.Add(settings);

                var path = CreateFullUserPath(FileName);
                // Truncate empties an existing file before writing, and Append creates the file
                // when it is absent. The user folder itself is not created here, so if it is
                // missing, File.Open throws into the catch.
                using (var fs = new StreamWriter(File.Open(path, File.Exists(path) ? FileMode.Truncate : FileMode.Append)))
                {
                    // write it
                    doc.WriteTo(fs);
                }
            }
            catch (System.Exception ex)
            {
                Logger.Error(ex, "Unable to write the configuration in user folder!");
            }
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
