using System.Windows;

namespace Malcolm
{
    /// <summary>
    /// The start: creates the link to the sound device, the profile manager and the mini view,
    /// and shows the mini view in the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            MalcolmControl malCtrl = new MalcolmControl();
            MalcolmUtil.MalCtrl = malCtrl;
            MiniviewSelectionPage miniviewPage = new MiniviewSelectionPage(malCtrl, new MalcolmProfile());

            MainWindow = new MainWindow(miniviewPage);
            MainWindow.Show();
        }
    }
}
