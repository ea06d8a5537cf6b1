/*
 * Contract for a named configuration file that can be loaded and saved.
 */
namespace ZenviVio.Configuration
{
    public interface IConfiguration
    {
        public string FileName { get; }
        public void Load();
        public void Save();
    }
}
