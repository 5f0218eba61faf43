// Stand-in for Silverlight's System.Windows.Controls.UserControl: a view with one content element.
namespace System.Windows.Controls
{
    public class UserControl
    {
    }
}
