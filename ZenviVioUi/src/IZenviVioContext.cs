/*
 * The contract between the view models and the program context. It covers the configuration and
 * main view model, the provider and card lists, a per-card cache of one-time codes, signing and
 * card synchronisation transactions, and creating, relabelling, deleting and inserting cards.
 */
using ZenviVio.Configuration;
using ZenviVio.DataModel;
using ZenviVioUi.ViewModels;

namespace ZenviVioUi
{
    /// <summary>
    /// What the view models call on the program's context; ZenviVioContext implements it.
    /// </summary>
    public interface IZenviVioContext
    {
        ZenviVioViewModel MainModel { get; }
        ZenviVioConfig AppConfig { get; }
        void ReloadProviders();
        Provider[] GetAllProviders();
        Card[] GetAllCards();
        /// <summary>
        /// Try pattern: returns whether a code is cached for the card, and if so gives it in ott.
        /// </summary>
        bool HasOttCached(string card, out string ott);
        void CacheOtt(string card, string ott);
        SignTransaction? CreateSignTransaction(SigningAuthorizationViewModel signVm, string ott);
        /// <summary>
        /// The error defaults to null, so a caller closing without a failure may leave it out.
        /// </summary>
        void CloseSignTransaction(Signature[]? signatures, SignTransaction? transaction, State state, Error? error = null);
        int GetMaxHashCountByCard(string cardPath);
        string? GenerateNewId(string nodePath);
        void CreateCard(string nodePath, Card card);
        void CheckSyncRequired();
        void UpdateCardLabel(Card card);
        void CreateCardSynchronizationTransaction(Card card, string ott);
        void DeleteCard(string nodePath);
        void InsertRemoveVirtualCard(VirtualCardViewModel vc);
        void SynchronizeCard(VirtualCardViewModel vc);
    }
}
