/*
 * Card information window; pressing Return in the label box commits a changed label through the
 * view model's UpdateLabelCommand.
 */
using System.Windows;
using System.Windows.Input;
using ZenviVioUi.Util;
using ZenviVioUi.ViewModels;

namespace ZenviVioUi.Views
{
    public partial class VirtualCardInfoWindow : Window
    {
        bool _loaded = false;
        public VirtualCardInfoWindow()
        {            
            this.ConfigureWindow(true);
            InitializeComponent();
            Loaded += VirtualCardInfoWindow_Loaded;
        }

        private void VirtualCardInfoWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _loaded = true;            
        }

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Return is handled, and only when LabelModified is true, so pressing Return on
            // an unchanged label does nothing.
            if( e.Key == Key.Return )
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
