/*
 * Details window that can place itself at a fixed offset from its owner.
 */
using System.Windows;
using ZenviVioUi.Util;

namespace ZenviVioUi.Views
{
    public partial class SignatureDetailsWindow : Window
    {
        public const double XSpan = 50;
        public const double YSpan = 50;
        public SignatureDetailsWindow()
        {            
            this.ConfigureWindow(false);
            InitializeComponent();
        }

        /// <summary>
        /// Call this after Owner is set, because with no owner the position stays unchanged. For
        /// example, an owner at (100, 200) puts this window at (150, 250).
        /// </summary>
        public void CalculatePosition()
        {
            if( this.Owner != null )
            {
                Left = Owner.Left + XSpan;
                Top = Owner.Top + YSpan;
            }     
        }
        

    }
}
