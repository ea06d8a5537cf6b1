/*
 * The base for view models. It keeps the shared context and raises PropertyChanged so WPF bindings
 * refresh; an empty property name, as VirtualCardViewModel.Update passes, refreshes every binding.
 */
using System.ComponentModel;

namespace ZenviVioUi.ViewModels
{
    public class ViewModelBase : INotifyPropertyChanged
    {
        public ViewModelBase(IZenviVioContext ctx)
        {
            Ctx = ctx;
        }

        public IZenviVioContext Ctx { get; }

        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
