/*
 * Shows one THX effect at a time: the THXType property picks the effect, Refresh turns it into an
 * effect mode, and GetFeatureControls maps that mode to the device's enable and level parameters
 * and to the page's matching Enabled property. UpdateFeature reads both parameters through
 * MalcolmControl into the name text, checkbox and slider, and raises isUpdating so that the
 * slider's change handler does not write the level it just read back to the device. The slider
 * handler writes user changes to the level of the effect last shown. SetFeatureEnabled writes an
 * effect's switch and then copies the device's reported state into that effect's Enabled property.
 */
using System.Windows;

namespace Malcolm
{
    /// <summary>
    /// The configuration of one effect, the one that THXType names: its name, whether it is on,
    /// and its level, which the user can change.
    /// </summary>
    public partial class MiniviewTHXPage : System.Windows.Controls.Page
    {
        #region Attached Properties for External Callers

        /// <summary>
        /// Defaults to Surround, so a page whose THXType is never set shows Surround on Refresh.
        /// </summary>
        public static DependencyProperty THXTypeProperty = DependencyProperty.Register(
            "THXType", typeof(MiniviewTHXSetting), typeof(MiniviewTHXPage), new PropertyMetadata(MiniviewTHXSetting.Surround));

        /// <summary>
        /// Each of the five Enabled properties starts false and is written only by
        /// SetFeatureEnabled, which stores the switch state the device reports after the write.
        /// </summary>
        public static DependencyProperty SurroundEnabledProperty = DependencyProperty.Register(
            "SurroundEnabled", typeof(bool), typeof(MiniviewTHXPage), new PropertyMetadata(false));

        public static DependencyProperty CrystalizerEnabledProperty = DependencyProperty.Register(
            "CrystalizerEnabled", typeof(bool), typeof(MiniviewTHXPage), new PropertyMetadata(false));

        public static DependencyProperty BassEnabledProperty = DependencyProperty.Register(
            "BassEnabled", typeof(bool), typeof(MiniviewTHXPage), new PropertyMetadata(false));

        public static DependencyProperty DialogPlusEnabledProperty = DependencyProperty.Register(
            "DialogPlusEnabled", typeof(bool), typeof(MiniviewTHXPage), new PropertyMetadata(false));

        public static DependencyProperty SmartVolEnabledProperty = DependencyProperty.Register(
            "SmartVolEnabled", typeof(bool), typeof(MiniviewTHXPage), new PropertyMetadata(false));
        #endregion

        #region Attached Property Accessors

        /// <summary>
        /// The static Get/Set pairs take any DependencyObject, so a caller can set THXType or the
        /// Enabled values on this page from outside; Refresh reads THXType through
        /// GetTHXTypeProperty(this).
        /// </summary>
        public static void SetTHXTypeProperty(DependencyObject d, MiniviewTHXSetting use)
        {
            d.SetValue(THXTypeProperty, use);
        }

        /// <summary>
        /// The cast holds because the property is registered with type MiniviewTHXSetting.
        /// </summary>
        public static MiniviewTHXSetting GetTHXTypeProperty(DependencyObject d)
        {
            return (MiniviewTHXSetting)d.GetValue(THXTypeProperty);
        }

        public static void SetSurroundEnabledProperty(DependencyObject d, bool use)
        {
            d.SetValue(SurroundEnabledProperty, use);
        }

        /// <summary>
        /// Returns what SetFeatureEnabled last stored for Surround, or false if it has not run for
        /// that effect.
        /// </summary>
        public static bool GetSurroundEnabledProperty(DependencyObject d)
        {
            return (bool)d.GetValue(SurroundEnabledProperty);
        }

        public static void SetCrystalizerEnabledProperty(DependencyObject d, bool use)
        {
            d.SetValue(CrystalizerEnabledProperty, use);
        }

        public static bool GetCrystalizerEnabledProperty(DependencyObject d)
        {
            return (bool)d.GetValue(CrystalizerEnabledProperty);
        }

        public static void SetBassEnabledProperty(DependencyObject d, bool use)
        {
            d.SetValue(BassEnabledProperty, use);
        }

        public static bool GetBassEnabledProperty(DependencyObject d)
        {
            return (bool)d.GetValue(BassEnabledProperty);
        }

        public static void SetDialogPlusEnabledProperty(DependencyObject d, bool use)
        {
            d.SetValue(DialogPlusEnabledProperty, use);
        }

        public static bool GetDialogPlusEnabledProperty(DependencyObject d)
        {
            return (bool)d.GetValue(DialogPlusEnabledProperty);
        }

        public static void SetSmartVolEnabledProperty(DependencyObject d, bool use)
        {
            d.SetValue(SmartVolEnabledProperty, use);
        }

        public static bool GetSmartVolEnabledProperty(DependencyObject d)
        {
            return (bool)d.GetValue(SmartVolEnabledProperty);
        }
        #endregion

        /// <summary>
        /// Set once in the constructor; every device read and write on this page goes through it.
        /// </summary>
        private MalcolmControl malCtrl;
        /// <summary>
        /// The level parameter of the effect on show, which the slider writes.
        /// </summary>
        private MalcolmControlID currentValueId;
        /// <summary>
        /// True while the page shows values read from the device, so that they are not written back.
        /// </summary>
        private bool isUpdating = false;

        public MiniviewTHXPage(MalcolmControl aCtrl)
        {
            // Only the device link is kept here; no device values are shown until Refresh or
            // UpdateFeature runs.
            malCtrl = aCtrl;
            InitializeComponent();
        }

        /// <summary>
        /// Shows the effect that THXType names.
        /// </summary>
        public void Refresh()
        {
            // THXType is first turned into an effect mode, the form that GetFeatureControls and
            // GetEffectName take; Surround and any value outside the four named cases fall to
            // Surround mode.
            THXEffectControl.THXEffectMode mode;
            switch (GetTHXTypeProperty(this))
            {
                case MiniviewTHXSetting.Crystalizer:
                    mode = THXEffectControl.THXEffectMode.THXEffectCrystalizer;
                    break;
                case MiniviewTHXSetting.Bass:
                    mode = THXEffectControl.THXEffectMode.THXEffectBass;
                    break;
                case MiniviewTHXSetting.SmartVolume:
                    mode = THXEffectControl.THXEffectMode.THXEffectSmartVolume;
                    break;
                case MiniviewTHXSetting.DialogPlus:
                    mode = THXEffectControl.THXEffectMode.THXEffectDialogPlus;
                    break;
                default:
                    mode = THXEffectControl.THXEffectMode.THXEffectSurround;
                    break;
            }

            // Example: THXType Bass gives mode THXEffectBass, so THXBassEnable and THXBassValue
            // are read and shown under the name "Bass".
            MalcolmControlID enableId;
            MalcolmControlID valueId;
            DependencyProperty enabledProperty;
            GetFeatureControls(mode, out enableId, out valueId, out enabledProperty);
            UpdateFeature(enableId, valueId, mode);
        }

        /// <summary>
        /// Reads the effect's on/off and level from the device and shows them.
        /// </summary>
        public void UpdateFeature(MalcolmControlID enableId, MalcolmControlID valueId, THXEffectControl.THXEffectMode mode)
        {
            // Raised before the slider is touched: setting SliderFeatureValue.Value raises
            // ValueChanged, and without the flag the level just read would be written straight
            // back to the device.
            isUpdating = true;
            // Set before the slider moves, so later user drags write to this effect's level
            // parameter.
            currentValueId = valueId;
            TxtFeatureName.Text = THXEffectControl.GetEffectName(mode);
            // The checkbox shows the device's switch state, not the page's Enabled dependency
            // property.
            ChkFeatureEnabled.IsChecked = malCtrl.GetParamBool(enableId);
            // The int level becomes the slider's double; WPF keeps the shown value within the
            // slider's own range.
            SliderFeatureValue.Value = malCtrl.GetParamValue(valueId);
            // Cleared only after both reads; if a read throws, the flag stays set and later slider
            // moves are not written.
            isUpdating = false;
        }

        /// <summary>
        /// Switches the effect on or off on the device and keeps its Enabled property in step with
        /// the device.
        /// </summary>
        public void SetFeatureEnabled(THXEffectControl.THXEffectMode mode, bool isChecked)
        {
            MalcolmControlID enableId;
            MalcolmControlID valueId;
            DependencyProperty enabledProperty;
            // Looks up the ids and Enabled property for the given mode, which need not be the
            // effect on show.
            GetFeatureControls(mode, out enableId, out valueId, out enabledProperty);

            // The write's result is not checked; the Enabled property takes whatever the device
            // reports afterwards, so a refused write leaves it at the device's actual state.
            malCtrl.SetParamBool(enableId, isChecked);
            SetValue(enabledProperty, malCtrl.GetParamBool(enableId));

            // The display is refreshed only when this mode's level id is the one on show; toggling
            // Bass while Surround is shown leaves the checkbox and slider as they are.
            if (valueId == currentValueId)
                UpdateFeature(enableId, valueId, mode);
        }

        private void SliderFeatureValue_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Truncates the slider's double: 42.9 is written as 42. Skipped while UpdateFeature is
            // filling in device values.
            if (!isUpdating)
                malCtrl.SetParamValue(currentValueId, (int)e.NewValue);
        }

        /// <summary>
        /// The one mapping from effect mode to enable id, level id and Enabled property, shared by
        /// Refresh and SetFeatureEnabled so the three stay paired.
        /// </summary>
        private static void GetFeatureControls(THXEffectControl.THXEffectMode mode,
            out MalcolmControlID enableId, out MalcolmControlID valueId, out DependencyProperty enabledProperty)
        {
            switch (mode)
            {
                case THXEffectControl.THXEffectMode.THXEffectCrystalizer:
                    enableId = MalcolmControlID.THXCrystalEnable;
                    valueId = MalcolmControlID.THXCrystalValue;
                    enabledProperty = CrystalizerEnabledProperty;
                    break;
                case THXEffectControl.THXEffectMode.THXEffectBass:
                    enableId = MalcolmControlID.THXBassEnable;
                    valueId = MalcolmControlID.THXBassValue;
                    enabledProperty = BassEnabledProperty;
                    break;
                case THXEffectControl.THXEffectMode.THXEffectSmartVolume:
                    enableId = MalcolmControlID.THXSmrtVolEnable;
                    valueId = MalcolmControlID.THXSmrtVolValue;
                    enabledProperty = SmartVolEnabledProperty;
                    break;
                case THXEffectControl.THXEffectMode.THXEffectDialogPlus:
                    enableId = MalcolmControlID.THXDlgPlusEnable;
                    valueId = MalcolmControlID.THXDlgPlusValue;
                    enabledProperty = DialogPlusEnabledProperty;
                    break;
                // THXEffectSurround and any other mode, THXEffectInactive included, map to
                // Surround's controls, so every out parameter is assigned on every path.
                default:
                    enableId = MalcolmControlID.THXSurroundEnable;
                    valueId = MalcolmControlID.THXSurroundValue;
                    enabledProperty = SurroundEnabledProperty;
                    break;
            }
        }
    }
}
