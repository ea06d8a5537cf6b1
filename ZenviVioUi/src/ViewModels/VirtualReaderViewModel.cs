using ZenviVio.DataModel;
using ZenviVioUi.Models;

namespace ZenviVioUi.ViewModels
{
    public class VirtualReaderViewModel : ViewModelBase, IAddressableElement
    {
        public VirtualReaderViewModel(IZenviVioContext ctx, Reader reader) : base(ctx)
        {
            Raw = reader;
        }

        public Reader Raw { get; }

        /// <summary>
        /// The path of the inserted card, or "" when the reader is empty.
        /// </summary>
        public string Card => Raw.Card;

        public string NodePath => Raw.NodePath;
    }
}
