/*
 * Code-behind for the dialog that adds a virtual card; its button closes it with DialogResult
 * true, which ShowDialog returns to the caller.
 */
using System.Windows;
using ZenviVioUi.Util;

namespace ZenviVioUi.Views
{
    public partial class AddVirtualCardWindow : Window
    {
        public AddVirtualCardWindow()
        {            
            this.ConfigureWindow(false);
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.DialogResult = true;
        }
    }
}
