// SKELETON - to be written (issue 4)
using System.Windows;
using System.Windows.Controls;
namespace Galvaria
{
    public class ShellView : UserControl
    {
        public void Show(FrameworkElement el) { }
        public void Open(string page) { }
        public static FrameworkElement VenueBanner() => null;
    }
}
