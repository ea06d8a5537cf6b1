/*
 * Card list window code-behind that applies window setup and records in IsClosed when the window
 * has closed, so holders can avoid reusing a closed window.
 */
using System;
using System.Windows;
using ZenviVioUi.Util;

namespace ZenviVioUi.Views
{
    public partial class VirtualCardsWindow : Window
    {
        public VirtualCardsWindow()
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
    }
}
