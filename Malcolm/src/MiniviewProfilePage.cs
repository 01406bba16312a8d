/*
 * Builds the mini view's profile page in code: the page title, "Profile", is also its only
 * content, shown as white text.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Malcolm
{
    /// <summary>
    /// The mini view's profile page.
    /// </summary>
    public class MiniviewProfilePage : Page
    {
        public MiniviewProfilePage(MalcolmProfile profileMng)
        {
            Title = "Profile";
            Content = new TextBlock { Text = Title, Foreground = Brushes.White };
        }
    }
}
