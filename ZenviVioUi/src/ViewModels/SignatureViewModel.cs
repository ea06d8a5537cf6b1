/*
 * Wraps one signature request for display and pairs it with the certificate whose key id matches,
 * searched across the virtual cards held by the shared main model. The certificate is looked up
 * once, in the constructor, so the certificate fields stay empty if no card held a matching key at
 * that moment. Update copies in the per-signature error and some transaction states, and a stored
 * error overrides the signature's own state.
 */
using ZenviVio.DataModel;
using ZenviVioUi.Models;
using ZenviVioUi.Views;
using System.IO;
using System.Windows;
using System.Windows.Input;

namespace ZenviVioUi.ViewModels;

public class SignatureViewModel : ViewModelBase, IAddressableElement
{
	private Signature _signature;

	private CertificateViewModel _certificate;

	private Error _error;

	public Signature Raw => _signature;

	public State State
	{
		get
		{
			if (_error != null)
			{
				return State.Error;
			}
			return _signature.State;
		}
	}

	public string HashValue => _signature.InputData;

	public string Description => _signature.Description;

	public string ProcessName => _signature.ProcessName;

	public string ProcessExeName
	{
		get
		{
			// If extracting the file name throws, the stored value is returned unchanged, so the
			// binding still shows something.
			try
			{
				return Path.GetFileName(_signature.ProcessExeName);
			}
			catch
			{
				return _signature.ProcessExeName;
			}
		}
	}

	public string Subject => _certificate?.Subject ?? "";

	public string Issuer => _certificate?.Issuer ?? "";

	public string NotAfter => _certificate?.NotAfter ?? "";

	public string? KeyLabel => _certificate?.Key.Label;

	public string? KeyIdentifier => _certificate?.Key.Id;

	public long? RemainingUses => _certificate?.Key.RemainingUses;

	public long Algorithm => _signature.Algorithm;

	public string InputData => _signature.InputData;

	public bool CanViewMore => true;

	public string NodePath => _signature.NodePath ?? "";

	public string? ErrorDescription => _error?.Description;

	public ICommand ShowTransactionDetailsCommand => new DelegateCommandWithParameter
	{
		CommandAction = delegate(object o)
		{
			// Expects a two-element array holding the owner window and the view model to show. Any
			// other parameter shape does nothing.
			if (o is object[] array && array.Length == 2 && array[0] is Window window && array[1] is SignatureViewModel signatureViewModel)
			{
				SignatureDetailsWindow signatureDetailsWindow = new SignatureDetailsWindow();
				signatureDetailsWindow.Owner = window;
				signatureDetailsWindow.CalculatePosition();
				signatureDetailsWindow.DataContext = signatureViewModel;
				signatureDetailsWindow.ShowDialog();
			}
		}
	};

	public SignatureViewModel(IZenviVioContext ctx, Signature signature)
		: base(ctx)
	{
		_signature = signature;
		_certificate = FindCertificateByKeyId(_signature.KeyId);
	}

	public void Update(SignTransaction signTransaction, SignatureReference sr)
	{
		_error = sr.Error;
		// The error is always replaced, and a null error clears it. Only attention-required or
		// not-authorized transaction states are copied onto the signature; other states leave it
		// unchanged.
		if (signTransaction.State == State.AttentionRequired || (signTransaction.State == State.Error && signTransaction.Error.Code == SigningTransactionErrorCode.NotAuthorized))
		{
			_signature.State = signTransaction.State;
		}
		OnPropertyChanged("State");
		OnPropertyChanged("ErrorDescription");
	}

	private CertificateViewModel? FindCertificateByKeyId(string? keyId)
	{
		foreach (VirtualCardViewModel virtualCard in base.Ctx.MainModel.VirtualCards)
		{
			foreach (CertificateViewModel certificate in virtualCard.Certificates)
			{
				// Certificates without a key are skipped, and the first match wins.
				if (certificate.Key != null && certificate.Key.Id == keyId)
				{
					return certificate;
				}
			}
		}
		return null;
	}
}
