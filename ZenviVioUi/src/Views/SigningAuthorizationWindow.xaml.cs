/*
 * Code-behind for the window where a signing transaction is authorised by typing a one-time code.
 * ProcessStatusChange and OnDone are public hooks that end an attempt and prepare the code input
 * for the next one. A complete code is committed through the view model's CommitOttCommand. A
 * close by the user cancels the transaction through the view model but is refused while it is
 * still Waiting; InternalClose bypasses both for closes started by code.
 */
using System;
using System.ComponentModel;
using System.Windows;
using ZenviVio.DataModel;
using ZenviVio.UiControls;
using ZenviVioUi.Util;
using ZenviVioUi.ViewModels;

namespace ZenviVioUi.Views
{

    public partial class SigningAuthorizationWindow : Window
    {
        /// <summary>
        /// True once the window has closed, since a closed WPF window cannot be shown again.
        /// </summary>
        public bool IsClosed { get; private set; } = false;
        /// <summary>
        /// Set by InternalClose so that Window_Closing neither cancels the transaction nor blocks
        /// the close.
        /// </summary>
        private bool _internalClose = false;
        
        public SigningAuthorizationWindow()
        {            
            this.ConfigureWindow(false);
            InitializeComponent();            
        }

        public void ProcessStatusChange()
        {
            // Done brings the window forward and Cancelled warns the user. Any state other than
            // Waiting then clears the in-progress flag and resets and refocuses the code input for
            // another attempt. Waiting returns early and leaves everything as it is.
            if( DataContext is SigningAuthorizationViewModel model )
            {
                switch( model.State )
                {
                    case State.Done:
                        Activate();
                        Focus();
                        break;
                    case State.Cancelled:
                        MessageBox.Show(this, "Transakcja podpisu została anulowana", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning );
                        break;
                    case State.Waiting:
                        // this should not happen but just in case...
                        return;
                }
                
                model.SyncTransactionInProgress = false;
                ottInput.Reset();
                ottInput.Focus();                
            }
        }

        public void OnDone()
        {
            if( DataContext is SigningAuthorizationViewModel model )
            {
                model.SyncTransactionInProgress = false;            
            }

            ottInput.Reset();
        }

        protected override void OnClosed(System.EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // Once content is rendered, Topmost is cleared so the window stops staying above other
            // applications, and Activate keeps it focused.
            this.Topmost = false;
            this.Activate();
        }

        public void InternalClose()
        {
            _internalClose = true;
            this.Close();
        }

        private void Window_Closing(object sender, CancelEventArgs e)
        {
            // A user close while Waiting is refused with a warning, because the cancel must come
            // from the mobile app. Otherwise the close runs the view model's CancelCommand. Closes
            // from InternalClose, or without this view model, skip both steps.
            if( _internalClose )
                return;

            if( !(DataContext is SigningAuthorizationViewModel model) )
                return;

            if( model.State == State.Waiting )
            {
                MessageBox.Show( this, "Jeżeli chcesz anulować transakcję odrzuć ją w aplikacji mobilnej.", "Uwaga!", MessageBoxButton.OK, MessageBoxImage.Warning);
                e.Cancel = true;                
                return;
            }

            model?.CancelCommand.Execute(null);

        }

        // The cancel runs once, through Window_Closing, which also keeps the Waiting rule.
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void ottInput_OnComplete(object sender, OttCompleteEventArgs e)
        {
            if( sender is OttInput input )
            {
                if( DataContext is SigningAuthorizationViewModel model )
                {
                    // A complete code enables the manual commit button.
                    model.OttComplete = true;
                    // The code is committed automatically when the view model auto-accepts or when
                    // Enter finished it. The payload is the view model plus the entered value.
                    if( model.AutoAcceptOtt || e.Enter )
                        model?.CommitOttCommand.Execute(new object[] { model, input.Value });
                }
            }
        }
    }
}
