// SKELETON - to be written (issue 5)
namespace Galvaria
{
    public static class MessagesDialog
    {
        public static void Open(Visit v) { }
    }
}
