using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;

namespace ZenviVio.UiControls
{
    public class OttCompleteEventArgs : EventArgs
    {
        public OttCompleteEventArgs(bool enter)
        {
            Enter = enter;
        }

        /// <summary>
        /// True when the code was completed with Return, false when typing reached its length.
        /// </summary>
        public bool Enter { get; }
    }

    /// <summary>
    /// The one-time-code box. Spaces may be typed between the digits; only digits count towards
    /// CodeLength.
    /// </summary>
    public class OttInput : TextBox
    {
        public int CodeLength { get; set; } = 6;

        public string Value => Text;

        public event EventHandler<OttCompleteEventArgs> OnComplete;

        public void Reset()
        {
            Clear();
        }

        private int Digits => Text.Count(char.IsDigit);

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            if (Digits == CodeLength)
            {
                OnComplete?.Invoke(this, new OttCompleteEventArgs(false));
            }
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (e.Key == Key.Return && Digits >= CodeLength)
            {
                OnComplete?.Invoke(this, new OttCompleteEventArgs(true));
            }
        }
    }
}
