/*
 * Code-behind for the window that runs a virtual-card sync confirmed with a one-time code. OnError
 * and OnDone end an attempt: they clear SyncTransactionInProgress, set or clear SyncError, and
 * reset the code input. When the window was creating a card, closing it deletes that card unless a
 * sync is still in progress. Return in the label box commits a changed label, and a complete code
 * is committed through CommitOttCommand.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ZenviVio.DataModel;
using ZenviVio.UiControls;
using ZenviVioUi.Util;
using ZenviVioUi.ViewModels;

namespace ZenviVioUi.Views
{
    public partial class VirtualCardRefreshWindow : Window
    {
        public VirtualCardRefreshWindow()
        {            
            this.ConfigureWindow(true);
            InitializeComponent();
        }

        public void OnError(Error error)
        {
            if( DataContext is VirtualCardViewModel model )
            {
                model.SyncTransactionInProgress = false;
                // Storing the error lets the view show it, while the in-progress flag is cleared
                // so another code can be tried.
                model.SyncError = error;
            }

            ottInput.Reset();
        }

        public void OnDone()
        {
            if( DataContext is VirtualCardViewModel model )
            {
                model.SyncTransactionInProgress = false;
                model.SyncError = null;
            }

            ottInput.Reset();
        }

        public bool IsClosed { get; private set; } = false;

        protected override void OnClosed(EventArgs e)
        {
            // The creation cleanup runs before base.OnClosed, and any failure while deleting is
            // swallowed so that IsClosed is still set.
            try
            {
                if( DataContext is VirtualCardViewModel model )
                {
                    if( model.IsCreation )
                    {
                        // transaction was aborted - delete the newly created card
                        if( !model.SyncTransactionInProgress )
                            model.DeleteCard();
                    }
                }
            }
            catch (Exception)
            {

            }

            base.OnClosed(e);
            IsClosed = true;
        }

        private void ottInput_OnComplete(object sender, OttCompleteEventArgs e)
        {
            if( sender is OttInput input )
            {
                if( DataContext is VirtualCardViewModel model )
                {
                    // The code is committed when the view model auto-accepts or when Enter
                    // finished it, with the view model and entered value as payload.
                    if( model.AutoAcceptOtt || e.Enter )
                        model?.CommitOttCommand.Execute(new object[] { model, input.Value });
                }
            }
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Return commits the label only when it was modified; other keys pass through
            // untouched.
            if( e.Key == System.Windows.Input.Key.Return )
            {
                if( DataContext is VirtualCardViewModel model )
                {
                    if( model.LabelModified )
                    {
                        model.UpdateLabelCommand.Execute(null);
                    }
                }
            }
        }
    }
}
