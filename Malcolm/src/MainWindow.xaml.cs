using System.Windows;

namespace Malcolm
{
    /// <summary>
    /// Shows the mini view with the master switch, which the mini view keeps in step with the
    /// device.
    /// </summary>
    public partial class MainWindow : Window
    {
        private MiniviewSelectionPage miniviewPage;

        public MainWindow(MiniviewSelectionPage page)
        {
            InitializeComponent();
            miniviewPage = page;
            MainFrame.Navigate(miniviewPage);
            miniviewPage.UpdateMasterOnOff(BtnMainTHXOnOff);
        }

        private void BtnMainTHXOnOff_Click(object sender, RoutedEventArgs e)
        {
            miniviewPage.THXOnOff(BtnMainTHXOnOff.IsChecked);
        }
    }
}
