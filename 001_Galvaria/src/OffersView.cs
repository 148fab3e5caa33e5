// SKELETON - to be written (issue 5)
using System.Windows.Controls;
namespace Galvaria
{
    public class OffersView : UserControl
    {
        public OffersView(ShellView shell, string tab) { }
    }
}
