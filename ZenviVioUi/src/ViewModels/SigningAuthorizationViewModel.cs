/*
 * Drives the dialog that authorizes one or more signature requests from one card with an OTT code.
 * The constructor seeds the list with the first signature. If a code is already cached for the
 * card, the constructor hides code entry and starts a countdown that commits on its own.
 * AcceptNextSignature batches further requests until a transaction exists. CommitOttCommand builds
 * the authorization string and asks the context to create the transaction. Update then feeds back
 * each transaction state, matched by node path. In multi-sign mode the code is cached per card, so
 * later dialogs can reuse it.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ZenviVioUi.Models;
using System.Windows.Threading;
using ZenviVio.DataModel;
using ZenviVio.RepoClient;
using NLog;

namespace ZenviVioUi.ViewModels;

public class SigningAuthorizationViewModel : ViewModelBase
{
	private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

	private SignTransaction? _signTransaction;

	private ObservableCollection<SignatureViewModel> _signatures = new ObservableCollection<SignatureViewModel>();

	private bool _ottComplete;

	private bool _multiSign;

	/// <summary>
	/// Starts true. Only UpdateMultiSignEnabled can lower it, when the provider version check fails
	/// or throws.
	/// </summary>
	private bool _multiSignEnabled = true;

	private bool _showOtt = true;

	private string _keyId;

	/// <summary>
	/// Card of the first signature. Later signatures are accepted only from this same card.
	/// </summary>
	private string _card;

	private DispatcherTimer? _autoCommitTimer;

	/// <summary>
	/// Countdown in ticks of the 100 ms timer. It starts at MaxAutoCommitValue and commits when it
	/// reaches zero.
	/// </summary>
	private int _autoCommitValue;

	private bool _syncTransactionInProgress;

	public bool AutoAcceptOtt => base.Ctx.AppConfig.Settings.AutoAcceptOTT;

	public bool MultiSignEnabled
	{
		get
		{
			// Multi-sign is not offered while code entry is hidden.
			return _multiSignEnabled && ShowOtt;
		}
		set
		{
			_multiSignEnabled = value;
			OnPropertyChanged("MultiSignEnabled");
		}
	}

	public bool MultiSign
	{
		get
		{
			// The user's choice counts only while the provider supports multi-sign.
			return _multiSign && _multiSignEnabled;
		}
		set
		{
			_multiSign = value;
			OnPropertyChanged("MultiSign");
		}
	}

	public bool ShowOtt
	{
		get
		{
			return _showOtt;
		}
		set
		{
			_showOtt = value;
			OnPropertyChanged("ShowOtt");
		}
	}

	public ObservableCollection<SignatureViewModel> Signatures
	{
		get
		{
			return _signatures;
		}
		set
		{
			_signatures = value;
			OnPropertyChanged("Signatures");
		}
	}

	public int AutoCommitValue
	{
		get
		{
			return _autoCommitValue;
		}
		set
		{
			_autoCommitValue = value;
			OnPropertyChanged("AutoCommitValue");
		}
	}

	/// <summary>
	/// The timer ticks ten times per second, so AutoCommitTime is in seconds. For example, 5 gives
	/// 50 ticks.
	/// </summary>
	public int MaxAutoCommitValue => base.Ctx.AppConfig.Settings.AutoCommitTime * 10;

	/// <summary>
	/// The manual commit button is active only when the code is complete, no transaction is
	/// running, auto-accept is off and code entry is visible.
	/// </summary>
	public bool ManualOttCommitActive => _ottComplete && !_syncTransactionInProgress && !base.Ctx.AppConfig.Settings.AutoAcceptOTT && ShowOtt;

	public bool ManualCommitActive => _autoCommitTimer?.IsEnabled ?? false;

	public bool OttComplete
	{
		get
		{
			return _ottComplete;
		}
		set
		{
			_ottComplete = value;
			OnPropertyChanged("OttComplete");
			OnPropertyChanged("ManualOttCommitActive");
		}
	}

	/// <summary>
	/// Returns the raw signature of every entry in the list, in list order.
	/// </summary>
	public Signature[] SelectedSignatures
	{
		get
		{
			List<Signature> selected = new List<Signature>();
			foreach (SignatureViewModel signature in Signatures)
			{
				selected.Add(signature.Raw);
			}
			return selected.ToArray();
		}
	}

	public State State => _signTransaction?.State ?? State.New;

	public bool IsError => State == State.Error;

	public SignTransaction? SignTransaction => _signTransaction;

	public bool SyncTransactionInProgress
	{
		get
		{
			// An attention-required transaction counts as in progress even after the flag has been
			// cleared.
			return _syncTransactionInProgress || State == State.AttentionRequired;
		}
		set
		{
			_syncTransactionInProgress = value;
			OnPropertyChanged("SyncTransactionInProgress");
			OnPropertyChanged("ManualOttCommitActive");
		}
	}

	public ICommand CommitOttCommand => new DelegateCommandWithParameter
	{
		CommandAction = delegate(object o)
		{
			// The parameter must be this view model plus the typed code. Any other shape is
			// ignored.
			if (o is object[] array && array.Length == 2)
			{
				if (array[0] is SigningAuthorizationViewModel signingAuthorizationViewModel)
				{
					if (array[1] is string ott)
					{
						string authorization;
						// The countdown timer runs only when code entry is hidden, so it is
						// stopped only in that case.
						if (!ShowOtt)
						{
							_autoCommitTimer?.Stop();
						}
						OnPropertyChanged("ManualCommitActive");
						// A cached code for the card takes precedence over the typed one. The
						// typed code has its spaces stripped.
						if (Ctx.HasOttCached(signingAuthorizationViewModel._card, out var cachedOtt))
						{
							authorization = cachedOtt;
						}
						else
						{
							authorization = ott.Replace(" ", "");
						}
						if (MultiSign)
						{
							// The code is cached without the prefix. For example, typed "123 456"
							// is cached as "123456" and sent as "STT123456".
							Ctx.CacheOtt(_card, authorization);
							authorization = "STT" + authorization;
						}
						_signTransaction = Ctx.CreateSignTransaction(signingAuthorizationViewModel, authorization);
						SyncTransactionInProgress = true;
					}
				}
			}
		}
	};

	public ICommand CancelCommand => new DelegateCommand
	{
		CanExecuteFunc = () => true,
		CommandAction = delegate
		{
			// Cancel does nothing while the transaction awaits attention.
			if (State != State.AttentionRequired)
			{
				_autoCommitTimer?.Stop();
				// If no transaction was ever created, the dialog reports Rejected; otherwise it
				// reports the current state. The transaction error is passed on only in the Error
				// state.
				State errorState = ((State == State.New) ? State.Rejected : State);
				Error error = null;
				if (State == State.Error && _signTransaction != null)
				{
					error = _signTransaction.Error;
				}
				Ctx.CloseSignTransaction(SelectedSignatures, _signTransaction, errorState, error);
			}
		}
	};

	public SigningAuthorizationViewModel(IZenviVioContext ctx, Signature signature)
		: base(ctx)
	{
		_keyId = signature.KeyId;
		_card = signature.Card;
		UpdateMultiSignEnabled();
		Signatures.Add(new SignatureViewModel(ctx, signature));
		// A cached code skips code entry, forces multi-sign and starts the countdown that commits
		// with the cached code.
		if (ctx.HasOttCached(_card, out var _))
		{
			_showOtt = false;
			MultiSign = true;
			_autoCommitTimer = new DispatcherTimer();
			_autoCommitTimer.Tick += _autoCommitTimer_Tick;
			_autoCommitTimer.Interval = TimeSpan.FromMilliseconds(100.0);
			AutoCommitValue = MaxAutoCommitValue;
			_autoCommitTimer.Start();
		}
        else
        {
            // Without a cached code, multi-sign defaults to the session setting.
            MultiSign = Ctx.AppConfig.Settings.SessionOTT;
        }
	}

	private void _autoCommitTimer_Tick(object? sender, EventArgs e)
	{
		try
		{
			// Each tick decrements the counter. At zero the timer stops and commits with an empty
			// typed code, so the cached code is used.
			if (AutoCommitValue > 0)
			{
				AutoCommitValue--;
			}
			else if (AutoCommitValue <= 0)
			{
				_autoCommitTimer?.Stop();
				CommitOttCommand.Execute(new object[2] { this, "" });
			}
		}
		catch (Exception ex)
		{
			Logger.Error(ex);
		}
	}

	public bool AcceptNextSignature(Signature signature)
	{
		// Batching is allowed only for the same card and only before this dialog's transaction has
		// been created.
		if (_card.CompareTo(signature.Card) != 0 || _signTransaction != null)
		{
			return false;
		}
		// Unless all keys are allowed, the signature's key must also match the first signature's
		// key.
		if (!base.Ctx.AppConfig.Settings.EnableTransactionAllKeys && (_keyId.CompareTo(signature.KeyId) != 0 || _signTransaction != null))
		{
			return false;
		}
		// Refuses signatures once the card's hash limit is reached. For example, with a limit of 3
		// and 3 entries, a fourth is refused.
		int maxHashCount = base.Ctx.GetMaxHashCountByCard(signature.Card);
		if (Signatures.Count >= maxHashCount)
		{
			return false;
		}
		// Each accepted signature restarts the auto-commit countdown.
		AutoCommitValue = MaxAutoCommitValue;
		Signatures.Add(new SignatureViewModel(Ctx, signature));
		return true;
	}

	private void UpdateSignatures(SignTransaction signTransaction)
	{
		SignatureReference[] signatures = signTransaction.Signatures;
		foreach (SignatureReference sr in signatures)
		{
			// Server references are matched to local entries by node path. References with no
			// local entry are ignored.
			SignatureViewModel signatureViewModel = Signatures.Where((SignatureViewModel v) => v.NodePath.CompareTo(sr.Reference) == 0).FirstOrDefault();
			if (signatureViewModel != null)
			{
				signatureViewModel.Update(signTransaction, sr);
			}
		}
	}

	public bool Update(SignTransaction signTransaction)
	{
		// Ignores transactions belonging to other dialogs. Before this dialog has a transaction,
		// its own path compares as empty.
		if (string.Compare(_signTransaction?.NodePath ?? "", signTransaction.NodePath) != 0)
		{
			return false;
		}
		bool notAuthorized = signTransaction.State == State.Error && signTransaction.Error.Code == SigningTransactionErrorCode.NotAuthorized;
		bool ottRejected = signTransaction.State == State.Error && (signTransaction.Error.Code == SigningTransactionErrorCode.OTTCodeExpired || signTransaction.Error.Code == SigningTransactionErrorCode.WrongOTT);
		// When the server rejects the code as expired or wrong, the cached code for the card is
		// overwritten.
		if (Ctx.HasOttCached(_card, out var _) && ottRejected)
		{
			Ctx.CacheOtt(_card, "");
		}
		// Not authorized hides code entry and still updates the signatures. A rejected code while
		// entry is hidden re-shows code entry so the user can type a new one, and the signatures
		// are left untouched.
		if (notAuthorized)
		{
			ShowOtt = false;
			UpdateSignatures(signTransaction);
			OnPropertyChanged("Signatures");
		}
		else if (!ShowOtt && ottRejected)
		{
			ShowOtt = true;
		}
		else
		{
			UpdateSignatures(signTransaction);
			OnPropertyChanged("Signatures");
		}
        // The transaction is stored before the notifications below, so bindings read the new
        // state.
        _signTransaction = signTransaction;
		OnPropertyChanged("ManualOttCommitActive");
		OnPropertyChanged("ManualCommitActive");
		OnPropertyChanged("State");
		OnPropertyChanged("IsError");
		OnPropertyChanged("SignTransaction");
		OnPropertyChanged("ShowOtt");
		OnPropertyChanged("MultiSignEnabled");
		return true;
	}

	private void UpdateMultiSignEnabled()
	{
		try
		{
			// Without a configured minimum version, multi-sign stays enabled.
			if (string.IsNullOrWhiteSpace(Ctx.AppConfig.Settings.MinMultisignVersion))
			{
				return;
			}
			Ctx.ReloadProviders();
			Provider[] allProviders = Ctx.GetAllProviders();
			if (allProviders == null || allProviders.Length == 0)
			{
				return;
			}
			// Only the provider with that fixed name is checked. If it is absent, the flag keeps
			// its current value.
			Provider provider = allProviders.FirstOrDefault((Provider v) => v.Name.CompareTo(Provider.MSzafirName) == 0);
			if (provider != null)
			{
				Version minVersion = new Version(Ctx.AppConfig.Settings.MinMultisignVersion);
				Version providerVersion = new Version(provider.Version);
				// Example: a minimum of 2.1 and a provider version of 2.0.5 disable multi-sign,
				// because 2.0.5 is lower than 2.1.
				_multiSignEnabled = providerVersion >= minVersion;
			}
		}
		catch (Exception ex)
		{
			Logger.Error(ex, "Unable to determine the minimum service version for multi-sign to be supported!");
			// Any failure, including an unparsable version string, disables multi-sign.
			_multiSignEnabled = false;
		}
	}
}
