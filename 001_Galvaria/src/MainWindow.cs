// SKELETON - to be written (issue 3)
using System.Windows;
namespace Galvaria
{
    public class MainWindow : Window
    {
        public static MainWindow Instance { get; private set; }
        public bool IsFullscreen { get; private set; }
        public void Boot() { }
        public void SetLang(string code) { }
        public void SetFullscreen(bool on) { }
    }
}
