using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Malcolm
{
    /// <summary>
    /// One effect in the mini view: a button with the effect's name, which chooses the effect,
    /// and a checkbox that switches it on or off. Each raises its own event with the item as
    /// sender.
    /// </summary>
    public partial class THXFeatureItem : UserControl
    {
        private SolidColorBrush focusBrush = new SolidColorBrush(Color.FromArgb(0xFF, 0x33, 0xbf, 0xe6));
        private THXEffectControl.THXEffectMode mode = THXEffectControl.THXEffectMode.THXEffectInactive;
        private bool itemFocus = false;

        public event RoutedEventHandler ButtonClick;
        public event RoutedEventHandler CheckBoxClick;

        public THXFeatureItem()
        {
            InitializeComponent();
        }

        public THXEffectControl.THXEffectMode Mode
        {
            get { return mode; }
            set
            {
                mode = value;
                ButtonItem.Content = THXEffectControl.GetEffectName(mode);
            }
        }

        public bool IsChecked
        {
            get { return CheckBoxItem.IsChecked == true; }
            set { CheckBoxItem.IsChecked = value; }
        }

        public bool ItemIsEnabled
        {
            get { return IsEnabled; }
            set { IsEnabled = value; }
        }

        /// <summary>
        /// Highlights the chosen item.
        /// </summary>
        public bool ItemFocus
        {
            get { return itemFocus; }
            set
            {
                itemFocus = value;
                BorderItem.Background = itemFocus ? focusBrush : Brushes.Transparent;
            }
        }

        private void ButtonItem_Click(object sender, RoutedEventArgs e)
        {
            if (ButtonClick != null)
                ButtonClick(this, e);
        }

        private void CheckBoxItem_Click(object sender, RoutedEventArgs e)
        {
            if (CheckBoxClick != null)
                CheckBoxClick(this, e);
        }
    }
}
