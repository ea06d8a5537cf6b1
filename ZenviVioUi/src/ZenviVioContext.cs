/*
 * Connects the repository client to the view models and windows. OnRepositoryChange only queues
 * change notifications. OnTimer takes a few per call and matches each path against the provider,
 * signature and transaction patterns. Depending on the match it reloads providers, cards or
 * readers, opens or feeds the signing authorization window, or reports a transaction outcome to an
 * open window. Methods called from view models write cards, labels, sync-check flags and sign or
 * data transactions back to the repository, putting multi-node writes into one batch.
 * SetRepoClient has to be called first, and each tick ends by recomputing MainModel.AppState.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using ZenviVio.DataModel;
using ZenviVio.RepoClient;
using ZenviVioUi.Models;
using ZenviVioUi.ViewModels;
using ZenviVioUi.Views;
using ZenviVio.Configuration;
using NLog;

namespace ZenviVioUi
{
    /// <summary>
    /// Holds the UI-side state shared by the timer loop and the view models: the change queue, the
    /// two single-instance windows, the connection flags, the stack of refused signatures and the
    /// per-card ott cache.
    /// </summary>
    public class ZenviVioContext : IZenviVioContext
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// Upper bound on queued changes handled per OnTimer call. A burst of notifications is
        /// spread over several ticks, and the rest stay queued.
        /// </summary>
        public const int MaxEventsAtOnce = 5;
        /// <summary>
        /// Filled by OnRepositoryChange and drained only by OnTimer. Because it is a concurrent
        /// queue, enqueueing and dequeueing need no extra locking between them.
        /// </summary>
        private ConcurrentQueue<RepositoryChange> _repoChanges;
        private IRpcRepoClient? _client;
        /// <summary>
        /// At most one synchronization window is tracked at a time. A null or closed window counts
        /// as absent in the IsClosed checks below.
        /// </summary>
        private VirtualCardRefreshWindow? _refreshWindow;
        /// <summary>
        /// A single signing window. OnNewSignature reuses it while it is open and creates a new one
        /// once it is closed or cleared.
        /// </summary>
        private SigningAuthorizationWindow? _signatureAuthWindow;
        /// <summary>
        /// Set from outside through SetConnected and SetRepositoryStarted, and read only by the
        /// tray status logic.
        /// </summary>
        private bool _connected;
        private bool _repoStarted;

        /// <summary>
        /// Matches any path below /providers/, including transaction nodes such as
        /// /providers/p1/sign_transactions/7. OnTimer therefore reloads providers for those changes
        /// too.
        /// </summary>
        private readonly Regex _providersRegex = new Regex(@"^/providers/(?<provider>.+)$");
        /// <summary>
        /// Signature ids must be all digits. For example, /cards/abc/signatures/42 yields card
        /// "abc" and id "42", while /cards/abc/signatures/x1 does not match.
        /// </summary>
        private readonly Regex _signatureRegex = new Regex(@"^/cards/(?<card>.+)/signatures/(?<id>[0-9]+)$");
        private readonly Regex _signTransactionRegex = new Regex(@"^/providers/(?<provider>.+)/sign_transactions/(?<id>.+)$");
        private readonly Regex _dataTransactionRegex = new Regex(@"^/providers/(?<provider>.+)/data_transactions/(?<id>.+)$");
        /// <summary>
        /// Signatures that the open authorization window refused. OnTimer retries only the top one
        /// per tick and pops it once it is accepted, so the newest refusal is retried first.
        /// </summary>
        private Stack<Signature> _unprocessedSignatures = new Stack<Signature>();
        /// <summary>
        /// Cached ott values keyed by card path. CacheOtt writes them and HasOttCached reads them.
        /// </summary>
        private readonly Dictionary<string, string> _ottCache = new Dictionary<string, string>();

        public ZenviVioContext()
        {
            _repoChanges = new ConcurrentQueue<RepositoryChange>();
            // Passes itself so the main view model can call back into this context.
            MainModel = new ZenviVioViewModel(this);
            AppConfig = new ZenviVioConfig();
        }

        public ZenviVioViewModel MainModel { get; private set; }

        public ZenviVioConfig AppConfig { get; }

        /// <summary>
        /// Must be called before the repository-backed methods do anything. Most of them return
        /// early without a client, and the rest fail.
        /// </summary>
        public void SetRepoClient(IRpcRepoClient client)
        {
            _client = client;
        }

        /// <summary>
        /// Rebuilds the provider list from the repository. It selects the first connected provider,
        /// or the first provider of any kind when none is connected. A provider that was
        /// disconnected in the old list and is now connected has all its cards flagged for a sync
        /// check. Providers not seen before trigger nothing. A failure is logged and leaves the
        /// list as far as it was rebuilt.
        /// </summary>
        public void ReloadProviders()
        {
            try
            {
                var providers = _client.GetProviders();
                var cards = _client.GetCards();
                // Snapshot taken before Clear, because the comparison below needs the old
                // Disconnected values.
                var previousProviders = MainModel.Providers.ToArray();

                MainModel.Providers.Clear();
                MainModel.SelectedProvider = null;
                foreach (var provider in providers)
                {
                    MainModel.Providers.Add(provider);
                    if (MainModel.SelectedProvider == null && !provider.Disconnected)
                    {
                        MainModel.SelectedProvider = provider;
                    }

                    // Matched by equal NodePath rather than object identity, since the list was
                    // freshly read.
                    var previous = previousProviders.FirstOrDefault(p => p.NodePath.CompareTo(provider.NodePath) == 0);

                    // Only the disconnected-to-connected transition counts (old true, new false).
                    // A provider that has just gone offline does not flag its cards.
                    if (previous != null && previous.Disconnected != provider.Disconnected && !provider.Disconnected)
                    {
                        var affectedCards = cards.Where(c => c.Provider.CompareTo(provider.NodePath) == 0);

                        if (affectedCards != null)
                        {
                            foreach (var card in affectedCards)
                            {
                                CheckCardSyncRequired(card);
                            }
                        }
                    }
                }

                // Fallback when every provider is disconnected, so that something stays selected
                // whenever the list is not empty.
                if (MainModel.SelectedProvider == null && MainModel.Providers.Count > 0)
                {
                    MainModel.SelectedProvider = MainModel.Providers[0];
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "On reload providers");
            }
        }

        /// <summary>
        /// Replaces every reader view model with a new instance, so references to old instances go
        /// stale after this call. Errors are logged and leave the list as far as it was filled.
        /// </summary>
        public void ReloadReaders()
        {
            try
            {
                var readers = _client.GetReaders();

                MainModel.VirtualReaders.Clear();
                foreach (var reader in readers)
                {
                    MainModel.VirtualReaders.Add(new VirtualReaderViewModel(this, reader));
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "On reload cards");
            }
        }

        /// <summary>
        /// Returns silently without a client. Repository errors are logged, not thrown, so the
        /// caller gets no sign of failure.
        /// </summary>
        public void CreateCard(string nodePath, Card card)
        {
            if (_client == null)
                return;
            try
            {
                _ = _client.Create(nodePath, card);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "On create card");
            }
        }

        /// <summary>
        /// Patches only the label field of the card node instead of writing the whole card.
        /// </summary>
        public void UpdateCardLabel(Card card)
        {
            try
            {
                CardLabel label = new CardLabel { Label = card.Label };
                _ = _client?.Patch(card.NodePath, label);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "On update label");
            }
        }

        /// <summary>
        /// Each card is offered for auto-sync once. AutoSyncProcessed is set when its window opens,
        /// so this lookup skips the card afterwards, while FindCardNeedsSynchronisation still
        /// reports it.
        /// </summary>
        public VirtualCardViewModel? FindCardForAutoSynchronisation()
        {
            return MainModel.VirtualCards2.Where(v => v.NeedsSynchronization && !v.AutoSyncProcessed).FirstOrDefault();
        }

        public VirtualCardViewModel? FindCardNeedsSynchronisation()
        {
            return MainModel.VirtualCards2.Where(v => v.NeedsSynchronization).FirstOrDefault();
        }

        /// <summary>
        /// Manual synchronization. It is skipped when the card needs no attention or a
        /// synchronization window is already open, since only one such window is kept.
        /// </summary>
        public void SynchronizeCard(VirtualCardViewModel vc)
        {
            if (!vc.AttentionRequired)
                return;

            if (!(_refreshWindow?.IsClosed ?? true))
                return;

            vc.AutoSyncProcessed = true;
            ShowSynchronizationWindow(vc);
        }

        /// <summary>
        /// Writes a new data transaction in state New under the card's provider, with the ott as
        /// its authorization. The node id comes from the repository when the data_transactions node
        /// exists; otherwise a random GUID is used. The outcome reaches the UI later through
        /// OnUpdateDataTransaction.
        /// </summary>
        public void CreateCardSynchronizationTransaction(Card card, string ott)
        {
            try
            {
                if (_client == null)
                    return;

                string basePath = RepoPath.Combine(card.Provider, "data_transactions");
                string id = _client.Exists(basePath) ? _client.GetNewNodeId(basePath) : Guid.NewGuid().ToString();
                DataTransaction tx = new DataTransaction
                {
                    Card = card.NodePath,
                    Authorization = ott,
                    State = State.New
                };

                _ = _client.Create(RepoPath.Combine(basePath, id), tx);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// First flags cards whose provider is known and connected, skipping cards whose provider
        /// is missing or disconnected. Then it flags each provider that reports
        /// NeedsSynchronization.
        /// </summary>
        public void CheckSyncRequired()
        {
            var cards = GetAllCards();
            var providers = GetAllProviders();

            foreach (var card in cards)
            {
                var provider = providers.FirstOrDefault(p => p.NodePath.CompareTo(card.Provider) == 0);

                if (provider?.Disconnected ?? true)
                {
                    continue;
                }
                CheckCardSyncRequired(card);
            }

            foreach (var provider in providers)
            {
                if (provider?.NeedsSynchronization == true)
                {
                    CheckProviderSyncRequired(provider);
                }
            }
        }

        /// <summary>
        /// Sets only the SyncStatusCheckRequired flag through a patch. A null card or a missing
        /// client makes this a no-op, and repository errors are logged.
        /// </summary>
        public void CheckCardSyncRequired(Card card)
        {
            try
            {
                if (_client == null || card == null)
                    return;

                CardSyncCheckRequired checkRequired = new CardSyncCheckRequired
                {
                    SyncStatusCheckRequired = true
                };

                _ = _client.Patch(card.NodePath, checkRequired);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Same as CheckCardSyncRequired, but for the provider node.
        /// </summary>
        public void CheckProviderSyncRequired(Provider provider)
        {
            try
            {
                if (_client == null || provider == null)
                    return;

                ProviderSyncCheckRequired checkRequired = new ProviderSyncCheckRequired
                {
                    SyncStatusCheckRequired = true
                };

                _ = _client.Patch(provider.NodePath, checkRequired);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Builds one sign transaction covering all selected signatures. The card, the provider
        /// path and the description all come from the first signature. It returns null when there
        /// is no client, nothing is selected, or any step throws.
        /// </summary>
        public SignTransaction? CreateSignTransaction(SigningAuthorizationViewModel signVm, string ott)
        {
            try
            {
                if (_client == null)
                    return null;
                var sigs = signVm.SelectedSignatures;
                if (sigs.Length == 0)
                    return null;

                List<SignatureReference> references = new List<SignatureReference>();

                foreach (var signature in sigs)
                {
                    references.Add(new SignatureReference()
                    {
                        Reference = signature.NodePath
                    });
                    // Signatures are marked Processing in memory first. They are written together
                    // with the new transaction in one batch, so both are stored together or
                    // neither is.
                    signature.State = State.Processing;
                }

                // Reads the first signature's card only to learn its provider path.
                string basePath = RepoPath.Combine(_client.Read<Card>(sigs[0].Card).Provider, "sign_transactions");
                // Same id rule as for data transactions: a repository-issued id when the parent
                // node exists, otherwise a GUID.
                string id = _client.Exists(basePath) ? _client.GetNewNodeId(basePath) : Guid.NewGuid().ToString();

                SignTransaction tx = new SignTransaction()
                {
                    State = State.New,
                    Authorization = ott,
                    Card = sigs[0].Card,
                    Description = sigs[0].Description,
                    Signatures = references.ToArray()
                };

                IBatch batch = _client.StartBatch();

                _ = batch.AppendCreate(RepoPath.Combine(basePath, id), tx);
                foreach (var signature in sigs)
                {
                    _ = batch.AppendUpdate(signature.NodePath, signature);
                }

                _client.ExecuteBatch(batch);

                // Set on the local object only after the batch has run, so the caller gets the
                // path under which it was stored.
                tx.NodePath = RepoPath.Combine(basePath, id);
                return tx;
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                return null;
            }
        }

        /// <summary>
        /// Copies the final outcome of a sign transaction onto each referenced signature and writes
        /// them all in one batch. Each signature is reread from the repository before it is
        /// changed. Errors are logged and nothing is written if a read fails.
        /// </summary>
        public void FinishTransaction(SignTransaction transaction)
        {
            try
            {
                if (_client == null)
                    return;
                List<(SignatureReference, Signature)> sigs = new List<(SignatureReference, Signature)>();

                foreach (var signatureReference in transaction.Signatures)
                {
                    sigs.Add((signatureReference, _client.Read<Signature>(signatureReference.Reference)));
                }

                IBatch batch = _client.StartBatch();

                foreach (var v in sigs)
                {
                    if (v.Item1.Error != null) //отдельно подписанные
                    {
                        v.Item2.State = State.Error;
                        v.Item2.Error = v.Item1.Error;
                    }
                    else //успешно подписанные и общие с ошибкой
                    {
                        v.Item2.State = transaction.State;
                        if (transaction.State == State.Error)
                        {
                            v.Item2.Error = transaction.Error;
                        }
                    }
                    // Applies after either branch above. A NotAuthorized error, whether per
                    // signature or for the whole transaction, ends as Failed rather than Error.
                    if ((v.Item2.Error != null) && (v.Item2.Error.Code == SigningTransactionErrorCode.NotAuthorized))
                    {
                        v.Item2.State = State.Failed;
                    }

                    _ = batch.AppendUpdate(v.Item2.NodePath, v.Item2);
                }

                // Example: a Done transaction with three references, one of them carrying an
                // error, gives errorCount 1, so the transaction node is kept. With no reference
                // errors, or any state other than Done, the node is deleted in the same batch.
                int errorCount = sigs.Count(v => v.Item1.Error != null);

                if ((errorCount == 0) || (transaction.State != State.Done))
                {
                    _ = batch.AppendDelete(transaction.NodePath, transaction);
                }

                _client.ExecuteBatch(batch);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Sets every signature of the transaction to the given state and deletes the transaction,
        /// all in one batch. The error is stored only when the state is Error; other states keep
        /// whatever Error the signature already had.
        /// </summary>
        public void CloseSignTransaction(SignTransaction transaction, State state, Error? error = null)
        {
            try
            {
                if (_client == null)
                    return;
                Signature[] sigs = _client.GetSignatures(transaction);

                IBatch batch = _client.StartBatch();

                foreach (var sig in sigs)
                {
                    sig.State = state;
                    if (state == State.Error)
                    {
                        sig.Error = error;
                    }
                    _ = batch.AppendUpdate(sig.NodePath, sig);
                }

                _ = batch.AppendDelete(transaction.NodePath, transaction);

                _client.ExecuteBatch(batch);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Variant that takes the signatures directly. When signatures is null they are read from
        /// the transaction, and the transaction node is deleted only when one is given.
        /// </summary>
        public void CloseSignTransaction(Signature[]? signatures, SignTransaction? transaction, State state, Error? error = null)
        {
            try
            {
                if (_client == null)
                    return;
                Signature[] sigs = signatures ?? _client.GetSignatures(transaction);

                IBatch batch = _client.StartBatch();

                foreach (var sig in sigs)
                {
                    sig.State = state;
                    if (state == State.Error)
                    {
                        sig.Error = error;
                    }
                    _ = batch.AppendUpdate(sig.NodePath, sig);
                }

                if (transaction != null)
                {
                    _ = batch.AppendDelete(transaction.NodePath, transaction);
                }

                _client.ExecuteBatch(batch);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Toggles a card in the virtual readers. If some reader holds the card it is taken out;
        /// otherwise it goes into the first reader. Readers are reloaded first, so the decision
        /// uses current repository data. With no readers at all nothing changes.
        /// </summary>
        public void InsertRemoveVirtualCard(VirtualCardViewModel vc)
        {
            try
            {
                if (_client == null)
                    return;

                ReloadReaders();

                string vcPath = vc.NodePath;
                var reader = MainModel.VirtualReaders.Where(v => v.Card == vcPath).FirstOrDefault();
                try
                {
                    if (reader != null)
                    {
                        reader.Raw.Card = ""; //в любом случае убираем карту
                    }
                    else
                    {
                        reader = MainModel.VirtualReaders.FirstOrDefault();
                        if (reader != null)
                        {
                            reader.Raw.Card = vc.NodePath;
                            _client.Update(reader.NodePath, reader.Raw);
                        }
                    }
                }
                finally
                {
                    // Writes the reader back in both branches, including when the code above
                    // throws.
                    if (reader != null)
                    {
                        _client.Update(reader.NodePath, reader.Raw);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
        }

        /// <summary>
        /// Asks the repository for a fresh child id under nodePath. It needs SetRepoClient to have
        /// been called.
        /// </summary>
        public string? GenerateNewId(string nodePath)
        {
            return _client.GetNewNodeId(nodePath);            
        }

        public void DeleteCard(string nodePath)
        {
            if (_client == null)
                return;
            try
            {
                _ = _client.Delete<Card>(nodePath);
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "On delete card");
            }
        }

        /// <summary>
        /// Only queues the change; all handling happens later in OnTimer.
        /// </summary>
        public void OnRepositoryChange(RepositoryChange change)
        {
            _repoChanges.Enqueue(change);
        }

        /// <summary>
        /// Main periodic step. It handles up to MaxEventsAtOnce queued changes, retries one refused
        /// signature, refreshes reader state when cards or readers changed, and opens at most one
        /// auto-sync window. It then recomputes the tray state even if something above threw.
        /// </summary>
        public void OnTimer()
        {
            try
            {
                if (_client == null)
                    return;

                int processed = 0;
                bool readersUpdated = false;

                // Post-increment: processed passes the check for values 0 through 4, so at most
                // five changes are taken per tick.
                while (processed++ < MaxEventsAtOnce)
                {
                    if (!_repoChanges.TryDequeue(out RepositoryChange? change))
                    {
                        break;
                    }
                    Match providersMatch = _providersRegex.Match(change.Subject);
                    Match signatureMatch = _signatureRegex.Match(change.Subject);
                    Match signTransactionMatch = _signTransactionRegex.Match(change.Subject);
                    Match dataTransactionMatch = _dataTransactionRegex.Match(change.Subject);

                    // This check is separate from the chain below. A sign transaction update, for
                    // example, both reloads providers and is handled by its own branch.
                    if (providersMatch.Success) //реклама провайдеров
                    {
                        OnProvidersChange(change, signatureMatch);
                    }
                    // Branch order matters. Signature and transaction paths are tested before the
                    // broad prefix checks, because /cards and /providers would also match them.
                    if (change.TypeOfChange == ChangeType.Creation && signatureMatch.Success)
                    {
                        OnNewSignature(change, signatureMatch);
                    }
                    else if (change.TypeOfChange == ChangeType.Update && signTransactionMatch.Success)
                    {
                        OnUpdateSignTransaction(change);
                    }
                    else if (change.TypeOfChange == ChangeType.Update && dataTransactionMatch.Success)
                    {
                        OnUpdateDataTransaction(change);
                    }
                    else if (change.Subject.StartsWith("/providers"))
                    {
                        ReloadProviders();
                    }
                    else if (change.Subject.StartsWith("/cards"))
                    {
                        // A card change also counts as a reader update, because the inserted or
                        // detached state depends on both lists.
                        MainModel.UpdateCards();
                        readersUpdated = true;
                        if (change.TypeOfChange == ChangeType.Update)
                        {
                            OnCardChange(change);
                        }
                    }
                    else if (change.Subject.StartsWith("/readers"))
                    {
                        ReloadReaders();
                        readersUpdated = true;
                    }
                }
                // Only the top signature is retried per tick; the rest wait for later ticks.
                if (_unprocessedSignatures.Count > 0)
                {
                    Signature? signature = _unprocessedSignatures.Peek();
                    if (signature != null)
                    {
                        if (OnNewSignature(signature))
                        {
                            _unprocessedSignatures.Pop();
                        }
                    }
                }
                if (readersUpdated)
                {
                    UpdateCardReaderState();
                }
                // Opens the synchronization window only when none is open. The card is marked as
                // processed so it is not offered again.
                var vc = FindCardForAutoSynchronisation();
                if (vc != null)
                {
                    if (_refreshWindow?.IsClosed ?? true)
                    {
                        vc.AutoSyncProcessed = true;
                        ShowSynchronizationWindow(vc);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
            }
            // Outside the try, so the tray state is refreshed even when handling a change threw.
            UpdateTrayStatus();
        }

        /// <summary>
        /// Forwards a data transaction outcome to the synchronization window, but only if it is
        /// open and shows the same card. Other states, such as New, are ignored.
        /// </summary>
        private void OnUpdateDataTransaction(RepositoryChange change)
        {
            var transaction = _client.Read<DataTransaction>(change.Subject);

            if (transaction.State == State.Error)
            {
                // Evaluates as (!IsClosed) ?? false, which is true only when a window exists and
                // is not closed.
                if (!_refreshWindow?.IsClosed ?? false)
                {
                    var vc = _refreshWindow.DataContext as VirtualCardViewModel;
                    if (vc != null && (vc.NodePath.CompareTo(transaction.Card) == 0))
                    {
                        _refreshWindow.OnError(transaction.Error);
                    }
                }
            }
            else if (transaction.State == State.Done)
            {
                if (!_refreshWindow?.IsClosed ?? false)
                {
                    var vc = _refreshWindow.DataContext as VirtualCardViewModel;
                    if (vc != null && (vc.NodePath.CompareTo(transaction.Card) == 0))
                    {
                        _refreshWindow.OnDone();
                    }
                }
            }
        }

        /// <summary>
        /// A sign transaction is final when it is Done, Failed, or Error with NotAuthorized; other
        /// errors leave it open. The signatures are finished only if the open authorization window
        /// accepted the update, so an update that arrives with no window open changes nothing here.
        /// </summary>
        private void OnUpdateSignTransaction(RepositoryChange change)
        {
            var transaction = _client.Read<SignTransaction>(change.Subject);
            bool needFinishTransaction = (transaction.State == State.Done) || (transaction.State == State.Failed) ||
                ((transaction.State == State.Error) && (transaction.Error.Code == SigningTransactionErrorCode.NotAuthorized));
            bool processed = false;

            if (!_signatureAuthWindow?.IsClosed ?? false)
            {
                processed = (_signatureAuthWindow.DataContext as SigningAuthorizationViewModel)?.Update(transaction) ?? false;
                if (processed)
                {
                    _signatureAuthWindow.ProcessStatusChange();
                    int errorCount = transaction.Signatures.Count(v => v.Error != null);
                    // A Done transaction with any per-signature error keeps the window open; every
                    // other state allows hiding. For example, Done with 0 errors hides the window
                    // and Done with 2 errors keeps it. Hiding also needs the setting and a final
                    // state.
                    bool hideWindow = transaction.State == State.Done ? (errorCount == 0) : true;

                    if (AppConfig.Settings.HideWindowAfterSuccessfullSign && needFinishTransaction && hideWindow)
                    {
                        _signatureAuthWindow.InternalClose();
                        // Cleared so that the next new signature opens a fresh window.
                        _signatureAuthWindow = null;
                    }
                }
            }

            if (processed && needFinishTransaction)
            {
                FinishTransaction(transaction);
            }
        }

        /// <summary>
        /// A card showing a sync error causes its provider to be flagged for a sync check.
        /// </summary>
        private void OnCardChange(RepositoryChange change)
        {
            if (_client == null)
                return;

            var vc = MainModel.VirtualCards.FirstOrDefault(vc => vc.NodePath == change.Subject);

            if (vc?.HasSyncError == true)
            {
                CheckProviderSyncRequired(vc.Provider);
            }
        }

        private void OnProvidersChange(RepositoryChange change, Match signatureMatch)
        {
            ReloadProviders();
        }

        /// <summary>
        /// Handles a newly created signature node. It reads the node, fills Card from the matched
        /// card segment, and pushes the signature for retry in OnTimer if the window refuses it.
        /// Signatures not in state New are ignored.
        /// </summary>
        private void OnNewSignature(RepositoryChange change, Match signatureMatch)
        {
            string nodePath = change.Subject;
            Signature? signature = _client?.Read<Signature>(nodePath);

            if ((signature != null) && (signature.State == State.New))
            {
                string cardId = signatureMatch.Groups["card"].Value;

                // Example: subject /cards/abc/signatures/42 sets Card to
                // RepoPath.Combine("/cards", "abc").
                signature.Card = cardId != null ? RepoPath.Combine("/cards", cardId) : "";
                if (!OnNewSignature(signature))
                {
                    _unprocessedSignatures.Push(signature);
                }
            }
        }

        /// <summary>
        /// Returns true when the signature needs no further handling: it is no longer New, a new
        /// window was opened for it, or the open window accepted it. False means the open window
        /// refused it or has no signing view model.
        /// </summary>
        private bool OnNewSignature(Signature signature)
        {
            if (signature.State != State.New)
            {
                return true;
            }
            if (_signatureAuthWindow?.IsClosed ?? true)
            {
                _signatureAuthWindow = new SigningAuthorizationWindow();
                _signatureAuthWindow.DataContext = new SigningAuthorizationViewModel(this, signature);
                _signatureAuthWindow.Show();
                return true;
            }
            return (_signatureAuthWindow?.DataContext as SigningAuthorizationViewModel)?.AcceptNextSignature(signature) ?? false;
        }

        public Card[] GetAllCards()
        {
            return _client.GetCards();
        }

        public Provider[] GetAllProviders()
        {
            return _client.GetProviders();
        }

        /// <summary>
        /// True while either the synchronization window or the signing window is open.
        /// </summary>
        public bool IsOttWindowPresent()
        {
            return !(_refreshWindow?.IsClosed ?? true) || !(_signatureAuthWindow?.IsClosed ?? true);
        }

        public bool IsServerDisconnected()
        {
            return !_connected;
        }

        public bool IsAttentionRequired()
        {
            return FindCardNeedsSynchronisation() != null;
        }

        public void SetConnected(bool connected)
        {
            _connected = connected;
        }

        public void SetRepositoryStarted(bool started)
        {
            _repoStarted = started;
        }

        public bool IsRepositoryStarted()
        {
            return _repoStarted;
        }

        /// <summary>
        /// Falls back to 1 when there is no client, or the card or its provider cannot be read.
        /// </summary>
        public int GetMaxHashCountByCard(string cardPath)
        {
            var card = _client?.Read<Card>(cardPath);

            if (card == null)
            {
                return 1;
            }
            var provider = _client?.Read<Provider>(card.Provider);

            if (provider == null)
            {
                return 1;
            }
            return provider.MaxHashCount;
        }

        /// <summary>
        /// Replaces any previous window reference, so callers check first that the old window is
        /// closed. The card's sync flags are reset so the window starts clean. The tray switches to
        /// ConfirmationRequired at once instead of waiting for the next tick.
        /// </summary>
        private void ShowSynchronizationWindow(VirtualCardViewModel vc)
        {
            MainModel.AppState = ZenviVioState.ConfirmationRequired;
            _refreshWindow = new VirtualCardRefreshWindow();
            vc.SyncTransactionInProgress = false;
            vc.SyncError = null;
            _refreshWindow.DataContext = vc;
            _refreshWindow.Show();
        }

        /// <summary>
        /// A card is Inserted when at least one reader holds its path, otherwise Detached. Readers
        /// that point at a card path missing from the list are cleared and written back.
        /// </summary>
        private void UpdateCardReaderState()
        {
            foreach (var vc in MainModel.VirtualCards)
            {
                vc.State = MainModel.VirtualReaders.Count(v => v.Card == vc.NodePath) > 0 ? CardState.Inserted : CardState.Detached;
            }

            foreach (var rdr in MainModel.VirtualReaders)
            {
                if (!string.IsNullOrEmpty(rdr.Card) && (MainModel.VirtualCards.Count(v => v.NodePath == rdr.Card) == 0))
                {
                    rdr.Raw.Card = ""; //remove removed card (if it was just removed)
                    if (_client != null)
                    {
                        _client.Update(rdr.NodePath, rdr.Raw);
                    }
                }
            }
        }

        /// <summary>
        /// The first match wins, in this priority: Starting, Disconnected, ConfirmationRequired,
        /// AttentionRequired, ProviderDisconnected, Normal. For example, a started and connected
        /// repository with an open signing window shows ConfirmationRequired even if cards need
        /// sync.
        /// </summary>
        private void UpdateTrayStatus()
        {
            if (!IsRepositoryStarted())
            {
                MainModel.AppState = ZenviVioState.Starting;
                return;
            }
            if (IsServerDisconnected())
            {
                MainModel.AppState = ZenviVioState.Disconnected;
                return;
            }
            if (IsOttWindowPresent())
            {
                MainModel.AppState = ZenviVioState.ConfirmationRequired;
                return;
            }
            if (IsAttentionRequired())
            {
                MainModel.AppState = ZenviVioState.AttentionRequired;
                return;
            }
            if (MainModel.IsSelectedProviderDisconnected)
            {
                MainModel.AppState = ZenviVioState.ProviderDisconnected;
                return;
            }
            MainModel.AppState = ZenviVioState.Normal;
        }

        /// <summary>
        /// A blank or whitespace ott removes any cached value for the card; any other value
        /// overwrites the entry.
        /// </summary>
        public void CacheOtt(string card, string ott)
        {
            if (string.IsNullOrWhiteSpace(ott))
            {
                if (_ottCache.ContainsKey(card))
                {
                    _ottCache.Remove(card);
                }
            }
            else
            {
                _ottCache[card] = ott;
            }
        }

        /// <summary>
        /// On a miss, ott is set to an empty string and false is returned, so callers should rely
        /// on the result rather than the value.
        /// </summary>
        public bool HasOttCached(string card, out string ott)
        {
            if (_ottCache.ContainsKey(card))
            {
                ott = _ottCache[card];
                return true;
            }

            ott = "";

            return false;
        }
    }
}
