/*
 * Wraps one repository card for display. It holds a label that can be edited locally and then
 * saved, the synchronisation status and errors, the inserted or detached state, and certificate
 * views built from the card's keys. Commands forward their work to the context. Update swaps in a
 * newer card and raises a single change notice covering all properties.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using ZenviVio.DataModel;
using ZenviVioUi.Models;
using ZenviVioUi.Views;

namespace ZenviVioUi.ViewModels
{
    /// <summary>
    /// One card of the cards window, kept up to date from the repository by Update.
    /// </summary>
    public class VirtualCardViewModel : ViewModelBase, IAddressableElement
    {
        private Card _card;
        private string _label;
        private bool _syncTransactionInProgress;
        private Error? _syncError;
        /// <summary>
        /// Cards start detached; the insertion state is changed only from outside, through State.
        /// </summary>
        private CardState _state = CardState.Detached;

        public VirtualCardViewModel(IZenviVioContext ctx, Card card) : base(ctx)
        {
            _card = card;
            // The label is copied so that edits stay local until UpdateLabelCommand writes them
            // back; LabelModified compares the copy with the card.
            _label = card.Label;
            Certificates = CreateCertificates(card);
        }

        public string NodePath => _card.NodePath;

        /// <summary>
        /// Takes the newer card. A label being edited is kept; a card that no longer needs
        /// synchronisation may be offered for it again later.
        /// </summary>
        public void Update(Card card)
        {
            // An unsaved edit survives a refresh from the store. If the new card carries the
            // edited text, LabelModified becomes false.
            if (!LabelModified)
            {
                _label = card.Label;
            }
            _card = card;
            Certificates = CreateCertificates(card);
            // The flag is reset only when synchronisation is no longer needed, so a card that is
            // still out of sync is not offered again on each update.
            if (!NeedsSynchronization)
            {
                AutoSyncProcessed = false;
            }
            // An empty name makes WPF re-read every binding on this model, since the label,
            // certificates and status may all have changed.
            OnPropertyChanged(string.Empty);
        }

        public string Label
        {
            get => _label;
            set
            {
                _label = value;
                OnPropertyChanged("Label");
                OnPropertyChanged("LabelModified");
            }
        }

        /// <summary>
        /// Compares against the stored card's label, so it also turns false when an Update brings a
        /// card whose label matches the edit.
        /// </summary>
        public bool LabelModified => _label != _card.Label;

        public ICommand UpdateLabelCommand => new DelegateCommand
        {
            CommandAction = () =>
            {
                // The wrapped card is changed in place before it is sent, so LabelModified reads
                // false right afterwards.
                _card.Label = _label;
                Ctx.UpdateCardLabel(_card);
                OnPropertyChanged("LabelModified");
            }
        };

        /// <summary>
        /// Both OutOfSync and SyncError call for synchronisation; no other status does.
        /// </summary>
        public bool NeedsSynchronization => _card.SyncStatus == SyncStatus.OutOfSync || _card.SyncStatus == SyncStatus.SyncError;

        public bool AttentionRequired => NeedsSynchronization;

        /// <summary>
        /// Set once the card was offered for automatic synchronisation.
        /// </summary>
        public bool AutoSyncProcessed { get; set; }

        public bool SyncTransactionInProgress
        {
            get => _syncTransactionInProgress;
            set
            {
                _syncTransactionInProgress = value;
                OnPropertyChanged("SyncTransactionInProgress");
            }
        }

        public Error? SyncError
        {
            get => _syncError;
            set
            {
                _syncError = value;
                OnPropertyChanged("SyncError");
                OnPropertyChanged("HasSyncError");
            }
        }

        /// <summary>
        /// True either when the last local transaction set an error or when the store reports
        /// SyncError, so it can be true while SyncError is null.
        /// </summary>
        public bool HasSyncError => SyncError != null || _card.SyncStatus == SyncStatus.SyncError;

        /// <summary>
        /// Looks the provider up by node path among the main model's providers each time it is
        /// read; it is null when none matches.
        /// </summary>
        public Provider? Provider => Ctx.MainModel.Providers.FirstOrDefault(p => p.NodePath == _card.Provider);

        public CardState State
        {
            get => _state;
            set
            {
                _state = value;
                OnPropertyChanged("State");
            }
        }

        public List<CertificateViewModel> Certificates { get; private set; }

        public bool AutoAcceptOtt => Ctx.AppConfig.Settings.AutoAcceptOTT;

        /// <summary>
        /// Expects object[] { model, code }; the code is sent without spaces.
        /// </summary>
        public ICommand CommitOttCommand => new DelegateCommandWithParameter
        {
            CommandAction = o =>
            {
                // Any parameter other than a two-element array holding a VirtualCardViewModel and
                // a string is ignored.
                if (o is object[] { Length: 2 } p && p[0] is VirtualCardViewModel model && p[1] is string ott)
                {
                    // Uses the model from the parameter rather than this, so the transaction goes
                    // to the card that is bound in the view.
                    Ctx.CreateCardSynchronizationTransaction(model._card, ott.Replace(" ", ""));
                    // The flag is set only after the transaction was requested; if that call
                    // throws, the flag stays unchanged.
                    model.SyncTransactionInProgress = true;
                }
            }
        };

        /// <summary>
        /// The card was just added in the tray and has not been synchronised yet.
        /// </summary>
        public bool IsCreation => _card.Lcs == Lcs.Creation;

        public void DeleteCard()
        {
            Ctx.DeleteCard(NodePath);
        }

        public ICommand InsertRemoveCommand => new DelegateCommand { CommandAction = () => Ctx.InsertRemoveVirtualCard(this) };

        public ICommand SynchronizeCommand => new DelegateCommand { CommandAction = () => Ctx.SynchronizeCard(this) };

        public ICommand ShowInfoCommand => new DelegateCommand
        {
            CommandAction = () => new VirtualCardInfoWindow { DataContext = this }.Show()
        };

        /// <summary>
        /// A certificate view for each key that carries a certificate (base64 DER).
        /// </summary>
        private List<CertificateViewModel> CreateCertificates(Card card)
        {
            // A card with no keys gives an empty list, and keys with a null or empty certificate
            // are skipped. Text that is not valid base64 makes Convert.FromBase64String throw,
            // which fails the constructor or Update.
            return (card.Keys ?? new ZenviVio.DataModel.Key[0])
                .Where(k => !string.IsNullOrEmpty(k.Certificate))
                .Select(k => new CertificateViewModel(Ctx, new CertificateKeyPair
                {
                    Certificate = new X509Certificate2(Convert.FromBase64String(k.Certificate)),
                    PrivateKey = new PrivateKey { Label = k.Label, Id = k.KeyId, RemainingUses = k.UseCounter }
                }))
                .ToList();
        }
    }
}
