/*
 * Settings dialog code-behind. Its button confirms with DialogResult true, and IsClosed records
 * closing so that code holding a reference can tell the window is gone.
 */
using System;
using System.Windows;
using ZenviVioUi.Util;

namespace ZenviVioUi.Views
{
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            this.ConfigureWindow(true);
            InitializeComponent();
        }

        public bool IsClosed { get; private set; } = false;

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            IsClosed = true;
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
