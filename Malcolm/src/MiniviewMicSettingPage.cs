/*
 * Builds the mini view's microphone page in code, with no markup: its whole content is one text
 * block that shows the page title in white.
 */
using System.Windows.Controls;
using System.Windows.Media;

namespace Malcolm
{
    /// <summary>
    /// The mini view's microphone page.
    /// </summary>
    public class MiniviewMicSettingPage : Page
    {
        public MiniviewMicSettingPage(MalcolmControl aCtrl)
        {
            Title = "Mic Setting";
            Content = new TextBlock { Text = Title, Foreground = Brushes.White };
        }

        public void Refresh()
        {
        }
    }
}
