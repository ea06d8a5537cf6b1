/*
 * Main view model of the tray application. It holds the app state, the providers, and the virtual
 * cards and readers, and it exposes commands that open windows or shut the app down. Setting
 * AppState pushes the new state into the tray menu, which swaps its icon. UpdateCards reconciles
 * the card view models with the cards the context currently returns. Window fields are kept so
 * that a repeated command can reuse an open window instead of opening another.
 */
using ZenviVio.DataModel;
using ZenviVio.RepoClient;
using ZenviVioUi.Models;
using ZenviVioUi.Views;
using NLog;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;

namespace ZenviVioUi.ViewModels;

public class ZenviVioViewModel : ViewModelBase
{
	private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

	private TrayMenuViewModel _trayMenu;

	private Provider _selectedProvider;

	private SettingsViewModel _settings;

	private VirtualCardsWindow _virtualCardsWindow;

	private SettingsWindow _settingsWindow;

	private AboutWindow _aboutWindow;

	private ObservableCollection<Provider> _providers = new ObservableCollection<Provider>();

	private ObservableCollection<VirtualReaderViewModel> _virtualReaders = new ObservableCollection<VirtualReaderViewModel>();

	private ObservableCollection<VirtualCardViewModel> _virtualCards = new ObservableCollection<VirtualCardViewModel>();

	private ZenviVioState _appState = ZenviVioState.Starting;

	public ZenviVioState AppState
	{
		get
		{
			return _appState;
		}
		set
		{
			_appState = value;
			OnPropertyChanged("AppState");
			// The tray menu is created in the constructor, so it exists before any state change.
			_trayMenu.UpdateState(value);
		}
	}

	public TrayMenuViewModel TrayMenu
	{
		get
		{
			return _trayMenu;
		}
		private set
		{
			_trayMenu = value;
			OnPropertyChanged("TrayMenu");
		}
	}

	public SettingsViewModel Settings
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

	public ObservableCollection<Provider> Providers
	{
		get
		{
			return _providers;
		}
		set
		{
			_providers = value;
			OnPropertyChanged("Providers");
		}
	}

	public Provider SelectedProvider
	{
		get
		{
			return _selectedProvider;
		}
		set
		{
			_selectedProvider = value;
			OnPropertyChanged("SelectedProvider");
			OnPropertyChanged("IsSelectedProviderDisconnected");
			OnPropertyChanged("IsSelectedProviderConnected");
		}
	}

	public bool IsSelectedProviderDisconnected
	{
		get
		{
			if (SelectedProvider == null)
			{
				return false;
			}
			return SelectedProvider.Disconnected;
		}
	}

	/// <summary>
	/// With no selected provider, both the connected and the disconnected property report false.
	/// </summary>
	public bool IsSelectedProviderConnected => !(SelectedProvider?.Disconnected ?? true);

	public ObservableCollection<VirtualReaderViewModel> VirtualReaders
	{
		get
		{
			return _virtualReaders;
		}
		set
		{
			_virtualReaders = value;
			OnPropertyChanged("VirtualReaders");
		}
	}

	public ObservableCollection<VirtualCardViewModel> VirtualCards
	{
		get
		{
			return _virtualCards;
		}
		set
		{
			_virtualCards = value;
			OnPropertyChanged("VirtualCards");
		}
	}

	/// <summary>
	/// Second name for the same collection. Setting either name replaces the shared collection but
	/// notifies only its own name.
	/// </summary>
	public ObservableCollection<VirtualCardViewModel> VirtualCards2
	{
		get
		{
			return _virtualCards;
		}
		set
		{
			_virtualCards = value;
			OnPropertyChanged("VirtualCards2");
		}
	}

	public ICommand AddVirtualCardCommand => new DelegateCommandWithParameter
	{
		CommandAction = delegate(object o)
		{
			if (new AddVirtualCardWindow
			{
				DataContext = this,
				Owner = (o as Window)
			}.ShowDialog() == true)
			{
				// An id is requested only after the dialog is confirmed. An empty id or no
				// selected provider aborts with an error box.
				string id = Ctx.GenerateNewId("/cards");
				if (SelectedProvider == null || string.IsNullOrEmpty(id))
				{
					MessageBox.Show("Brak możliwości założenia nowej karty!", "Błąd", MessageBoxButton.OK, MessageBoxImage.Hand);
					return;
				}
				// New cards start in creation and out of sync; the provider is referenced by
				// repository path built from its UI name.
				Card card = new Card
				{
					Lcs = Lcs.Creation,
					SyncStatus = SyncStatus.OutOfSync,
					AccountData = new AccountData
					{
						AccountId = "0"
					},
					Provider = "/providers/" + SelectedProvider.UiName
				};
				Ctx.CreateCard(RepoPath.Combine("/cards", id), card);
			}
		}
	};

	public ICommand VirtualCardsCommand => new DelegateCommand
	{
		CanExecuteFunc = () => true,
		CommandAction = delegate
		{
			try
			{
				// Creates a window when none exists or the last one was closed. Otherwise it
				// brings the open window to the front, and toggling Topmost raises it above other
				// windows.
				if (_virtualCardsWindow?.IsClosed ?? true)
				{
					_virtualCardsWindow = new VirtualCardsWindow();
					_virtualCardsWindow.DataContext = this;
					_virtualCardsWindow.Show();
				}
				else
				{
					_virtualCardsWindow.Activate();
					_virtualCardsWindow.Topmost = true;
					_virtualCardsWindow.Topmost = false;
					_virtualCardsWindow.Focus();
				}
				// The sync check runs on every invocation, whether the window is new or reused.
				Ctx.CheckSyncRequired();
			}
			catch (Exception ex)
			{
				Logger.Warn(ex, "Unable to show virtual cards window!");
			}
		}
	};

	public ICommand SettingsCommand => new DelegateCommand
	{
		CanExecuteFunc = () => _settingsWindow?.IsClosed ?? true,
		CommandAction = delegate
		{
			_settingsWindow = new SettingsWindow();
			// The configuration is reloaded first so the dialog shows stored values. Settings are
			// saved only when the dialog returns true.
			Ctx.AppConfig.Load();
			Settings.Settings = Ctx.AppConfig.Settings;
			_settingsWindow.DataContext = Settings;
			if (_settingsWindow.ShowDialog().GetValueOrDefault())
			{
				Ctx.AppConfig.UpdateSettings(Settings.Settings);
				Ctx.AppConfig.Save();
			}
		}
	};

	public ICommand AboutCommand => new DelegateCommand
	{
		CanExecuteFunc = () => _settingsWindow?.IsClosed ?? true,
		CommandAction = delegate
		{
			if (_aboutWindow?.IsClosed ?? true)
			{
				_aboutWindow = new AboutWindow();
				_aboutWindow.DataContext = new AboutViewModel(Ctx);
				_aboutWindow.ShowDialog();
			}
			else
			{
				_aboutWindow?.Activate();
			}
		}
	};

	public ICommand DoubleClickTrayCommand => new DelegateCommand
	{
		CanExecuteFunc = () => true,
		CommandAction = delegate
		{
		}
	};

	public ICommand QuitCommand => new DelegateCommand
	{
		CanExecuteFunc = () => true,
		CommandAction = delegate
		{
			// Shutdown waits 100 ms and is then marshalled back to the UI thread, so the current
			// command handler can return first.
			Task.Delay(TimeSpan.FromMilliseconds(100.0)).ContinueWith(delegate
			{
				Application.Current.Dispatcher.Invoke(delegate
				{
					Application.Current.Shutdown();
				});
			});
		}
	};

	public ZenviVioViewModel(IZenviVioContext ctx)
		: base(ctx)
	{
		_trayMenu = new TrayMenuViewModel(ctx);
		_settings = new SettingsViewModel(ctx);
	}

	public void Initialize()
	{
	}

	public void UpdateCards()
	{
		try
		{
			// Works on a copy of the card list. Each matched card is removed from the copy, so
			// only new cards remain for adding.
			List<Card> cards = new List<Card>(Ctx.GetAllCards());
			List<VirtualCardViewModel> removedCards = new List<VirtualCardViewModel>();
			foreach (VirtualCardViewModel virtualCard in VirtualCards)
			{
				// Cards are matched to existing view models by node path. A view model with no
				// match is collected for removal after the loop, because the collection cannot
				// change while it is enumerated.
				Card card = cards.Where((Card v) => v.NodePath == virtualCard.NodePath).FirstOrDefault();
				if (card == null)
				{
					removedCards.Add(virtualCard);
					continue;
				}
				virtualCard.Update(card);
				cards.Remove(card);
			}
			foreach (Card newCard in cards)
			{
				VirtualCards.Add(new VirtualCardViewModel(Ctx, newCard));
			}
			foreach (VirtualCardViewModel removedCard in removedCards)
			{
				VirtualCards.Remove(removedCard);
			}
			OnPropertyChanged("VirtualCards");
		}
		catch (Exception ex)
		{
			Logger.Error(ex, "On update cards");
		}
	}
}
