/*
 * Shared base for the configuration classes. Each subclass names its file, and CreateFullUserPath
 * places that name under a fixed subfolder of the local application data folder.
 */
namespace ZenviVio.Configuration
{
    using System;
    using System.IO;

    public abstract class ConfigurationBase : IConfiguration
    {
        public const string ZenviVioUserFolder = @"RalmeDor\ZenviVio\";
        public abstract string FileName { get; }
        public abstract void Load();
        public abstract void Save();

        /// <summary>
        /// For example, config.toml gives %LOCALAPPDATA%\RalmeDor\ZenviVio\config.toml.
        /// </summary>
        protected string CreateFullUserPath(string fileName)
        {
            // If fileName is itself a rooted path, Path.Combine returns it unchanged, and the user
            // folder is dropped from the result.
            var fpath = Path.Combine(ZenviVioUserFolder, fileName);

            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), fpath);
        }
    }
}
