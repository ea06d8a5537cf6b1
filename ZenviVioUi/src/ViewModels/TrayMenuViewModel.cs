/*
 * Supplies the tray icon image and tooltip for the application's current state. All icons are
 * loaded once from application resources in the constructor. UpdateState stores the state, swaps
 * the icon through TranslateState and then refreshes the tooltip so both reflect the same state.
 */
using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZenviVioUi.Models;

namespace ZenviVioUi.ViewModels;

public class TrayMenuViewModel : ViewModelBase
{
	private ZenviVioState _state;

	private ImageSource? _current;

	private readonly ImageSource _base;

	private readonly ImageSource _noConnection;

	private readonly ImageSource _providerDisconnected;

	private readonly ImageSource _starting;

	private readonly ImageSource _attentionRequired;

	private readonly ImageSource _confirmationRequired;

	private readonly ImageSource _unknown;

	public ImageSource? TrayIconSource
	{
		get
		{
			return _current;
		}
		set
		{
			_current = value;
			OnPropertyChanged("TrayIconSource");
		}
	}

	public string TrayTooltip
	{
		get
		{
			if (_state != ZenviVioState.ProviderDisconnected)
			{
				return "ZenviVio";
			}
			// Only in the provider-disconnected state does the tooltip become a message naming the
			// selected provider. It dereferences the main model's selected provider, which must be
			// set at that point.
			return "Dostawca usług '" + base.Ctx.MainModel.SelectedProvider.UiName + "' jest aktualnie niedostępny.";
		}
	}

	public TrayMenuViewModel(IZenviVioContext ctx)
		: base(ctx)
	{
		// The normal icon is also the initial icon shown before any state update.
		_current = (_base = new BitmapImage(new Uri("pack://application:,,,/Icons/chmurka-podpis.ico")));
		_noConnection = new BitmapImage(new Uri("pack://application:,,,/Icons/chmurka-X.ico"));
		_providerDisconnected = new BitmapImage(new Uri("pack://application:,,,/Icons/chmurka-Xb.ico"));
		_starting = new BitmapImage(new Uri("pack://application:,,,/Icons/chmurka-klepsydra.ico"));
		_attentionRequired = new BitmapImage(new Uri("pack://application:,,,/Icons/chmurka-_.ico"));
		_confirmationRequired = new BitmapImage(new Uri("pack://application:,,,/Icons/chmurka-telefon.ico"));
		// The unknown state reuses the same image file as provider-disconnected.
		_unknown = new BitmapImage(new Uri("pack://application:,,,/Icons/chmurka-Xb.ico"));
	}

	public void UpdateState(ZenviVioState state)
	{
		_state = state;
		TrayIconSource = TranslateState(state);
		OnPropertyChanged("TrayTooltip");
	}

	private ImageSource TranslateState(ZenviVioState state)
	{
		// Any state not listed falls back to the unknown icon.
		return state switch
		{
			ZenviVioState.Normal => _base, 
			ZenviVioState.Disconnected => _noConnection, 
			ZenviVioState.ProviderDisconnected => _providerDisconnected, 
			ZenviVioState.Starting => _starting, 
			ZenviVioState.AttentionRequired => _attentionRequired, 
			ZenviVioState.ConfirmationRequired => _confirmationRequired, 
			ZenviVioState.Unknown => _unknown, 
			_ => _unknown, 
		};
	}
}
