// Stand-in for a browser navigation window: it keeps the address it is shown with; nothing is
// displayed.
namespace System.Windows.Navigation
{
    public class NavigationWindow
    {
        public Uri Source { get; set; }

        public void Show()
        {
        }
    }
}
