/*
 * Supplies the About dialog with several values: version strings read from the file-version
 * resources of DLLs, the GUI assembly version, the provider list from the shared context, a vendor
 * link, and a command that opens the licence PDF. The constructor reloads providers before the
 * view binds and logs the minidriver folder found in the registry. The version and licence
 * properties are recomputed on every read, so each binding evaluation goes back to the file system
 * and, for the minidriver, to the registry. Lookup failures become empty strings or a no-op rather
 * than exceptions.
 */
using System;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using NLog;
using ZenviVio.DataModel;

namespace ZenviVioUi.ViewModels
{
    public class AboutViewModel : ViewModelBase
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        private const string Pkcs11FileName = "ZenviVioP11.dll";
        private const string MinidriverFileName = "ZenviVioMD.dll";
        private const string LicenceFileName = "Licencja CryptoCard Suite.pdf";
        /// <summary>
        /// This HKLM key has one subkey per installed program, and GetMinidriverPath searches those
        /// subkeys for ZenviVioName.
        /// </summary>
        private const string UninstallPath = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall";
        private const string DisplayName = "DisplayName";
        private const string InstallLocation = "InstallLocation";
        private const string ZenviVioName = "CryptoCard ZenviVio";
        private readonly ObservableCollection<Provider> _providers = new ObservableCollection<Provider>();
        
        /// <summary>
        /// Reloading comes first so that Providers reflects the current state when the view binds;
        /// the minidriver path is looked up here only to be logged.
        /// </summary>
        public AboutViewModel(IZenviVioContext ctx):base(ctx)
        {
            Ctx.ReloadProviders();
            
            var mdPath = GetMinidriverPath();
            Logger.Info("MD path: " + mdPath);
        }

        /// <summary>
        /// The PKCS#11 and repo-server versions come from files in the configured repository
        /// folder, while the minidriver version comes from the install location recorded in the
        /// registry.
        /// </summary>
        public string Pkcs11Version => GetVersion(Ctx.AppConfig.RepoPath, Pkcs11FileName);
        public string MinidriverVersion => GetVersion(GetMinidriverPath(), MinidriverFileName);
        public string GuiVersion => typeof(AboutViewModel).Assembly.GetName().Version.ToString(3);
        public string RepoServerVersion => GetVersion(Ctx.AppConfig.RepoPath, Ctx.AppConfig.RepoFile);
        /// <summary>
        /// This is checked on each read and not cached.
        /// </summary>
        public bool IsLicenceAvailable => File.Exists(Path.Combine(Ctx.AppConfig.RepoPath, LicenceFileName));
        public ObservableCollection<Provider> Providers => Ctx.MainModel.Providers;
        public ImageSource VendorIconSource => new BitmapImage(new Uri("pack://application:,,,/Icons/RalmeDor.png"));
        public string VendorUrl => @"http://www.vendor.example/";
        /// <summary>
        /// A new command object is built on every read of the property. The PDF is opened through
        /// the shell so that its associated viewer handles it. Any failure, such as a missing file
        /// or no associated application, is swallowed.
        /// </summary>
        public ICommand ShowLicenceCommand => new DelegateCommand()
        {
            CanExecuteFunc = () => true,
            CommandAction = () =>
            {
                try
                {
                    Process.Start(new ProcessStartInfo(Path.Combine(Ctx.AppConfig.RepoPath, LicenceFileName)) { UseShellExecute = true });
                }
                catch
                {

                }
            }
        };

        /// <summary>
        /// Returns the FileVersion resource of path\file, or logs a warning and returns an empty
        /// string when reading fails. FileVersion itself can be null for a file without version
        /// information.
        /// </summary>
        private string GetVersion(string path, string file)
        {
            try
            {
                return FileVersionInfo.GetVersionInfo(Path.Combine(path, file)).FileVersion;
            }
            catch(Exception e)
            {
                Logger.Warn(e, $"Unable to get file version {file} from path {path}");
                return "";
            }
        }

        /// <summary>
        /// Returns Minidriver path from registry entry. Nevertheless it might differ from the currently loaded MD (if user runs both MSI and PKCS11-only installation).
        /// </summary>
        private string GetMinidriverPath()
        {
            try
            {
                // On 64-bit Windows the 64-bit view is opened so that even a 32-bit process sees
                // the native Uninstall key rather than the redirected one.
                using var baseKey = System.Environment.Is64BitOperatingSystem 
                    ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    : RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);

                // If the Uninstall key is absent, OpenSubKey yields null; the exception that
                // follows lands in the catch, and the result is an empty path.
                using( RegistryKey subKey = baseKey.OpenSubKey(UninstallPath) )
                {
                    // Returns the InstallLocation of the first entry whose DisplayName equals
                    // ZenviVioName under a culture-sensitive comparison.
                    foreach( string appKeyName in subKey.GetSubKeyNames() )
                    {
                        using( RegistryKey appKey = subKey.OpenSubKey(appKeyName) )
                        {
                            // Because the default is "", a missing DisplayName still passes the
                            // string pattern and simply fails the comparison; a non-string value
                            // such as a DWORD skips the entry.
                            if( appKey.GetValue(DisplayName, "") is string displayName )
                            {
                                if( displayName.CompareTo( ZenviVioName ) != 0 )
                                    continue;

                                // A missing InstallLocation returns the default "" at once, so the
                                // first name match decides the result. A non-string value moves on
                                // to the next entry.
                                if( appKey.GetValue(InstallLocation, "") is string path )
                                    return path;
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                Logger.Warn(e, "Unable to get MD path");
            }

            // An empty string means not found or lookup failed, and callers pass it straight on to
            // GetVersion.
            return "";
        }
    }
}
