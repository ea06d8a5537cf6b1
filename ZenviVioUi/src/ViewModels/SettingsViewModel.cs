/*
 * Holds one settings object for the settings window to bind to, and raises a change notification
 * whenever that object is replaced.
 */
using ZenviVio.DataModel;

namespace ZenviVioUi.ViewModels;

public class SettingsViewModel : ViewModelBase
{
	private ZenviVio.DataModel.Settings _settings;

	public Settings Settings
	{
		get
		{
			return _settings;
		}
		set
		{
			_settings = value;
			OnPropertyChanged("Settings");
		}
	}

	public SettingsViewModel(IZenviVioContext ctx)
		: base(ctx)
	{
		_settings = new ZenviVio.DataModel.Settings();
	}
}
