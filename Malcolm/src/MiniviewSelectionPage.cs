/*
 * Drives a compact selection page that lists five effect features with enable toggles, a master
 * on/off toggle, and microphone and profile entries, and swaps a frame between three sub-pages
 * when one is chosen. On load it asks MalcolmUtil whether each feature is supported and enabled,
 * hides the rows of unsupported ones, and copies each state both into a toggle item on this page
 * and into a dependency property on the shared THX sub-page. While the pointer is away, a
 * four-second timer returns the view to an EQ animation. Hovering or clicking brings back the last
 * chosen feature, whose mode is kept in a current-user registry value between sessions. External
 * callers steer the page through the registered properties and the public refresh methods.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;

namespace Malcolm
{
    public partial class MiniviewSelectionPage : System.Windows.Controls.Page
    {
        #region Attached Properties for External Callers

        /// <summary>
        /// Defaults to false. BtnMiniMic_Click reads it and clears it, and it makes the microphone
        /// page refresh once when that page is already the current sub-page.
        /// </summary>
        public static DependencyProperty BackToMainProperty = DependencyProperty.Register(
            "BackToMain", typeof(bool), typeof(MiniviewSelectionPage), new PropertyMetadata(false));

        public static DependencyProperty RefreshMiniSelectPageProperty = DependencyProperty.Register(
            "RefreshMiniSelectPage", typeof(bool), typeof(MiniviewSelectionPage), new PropertyMetadata(false));

        /// <summary>
        /// Defaults to true, so ResetPage does nothing until a caller sets it to false through
        /// SetFirstTimeProperty.
        /// </summary>
        public static DependencyProperty FirstTimeProperty = DependencyProperty.Register(
            "FirstTime", typeof(bool), typeof(MiniviewSelectionPage), new PropertyMetadata(true));

        /// <summary>
        /// Holds an effect context value that defaults to eDialogPlus; every change to it raises
        /// OnContextChanged.
        /// </summary>
        public static DependencyProperty MiniviewContextProperty = DependencyProperty.Register(
            "MiniviewContext", typeof(CTSoundCore._etContext), typeof(MiniviewSelectionPage), 
            new PropertyMetadata(CTSoundCore._etContext.eDialogPlus, new PropertyChangedCallback(OnContextChanged)));
        #endregion

        #region Attached Property Accessors

        /// <summary>
        /// Each static get/set pair follows the attached-property pattern: it takes any
        /// DependencyObject, not only this page, and each getter unboxes the stored value with a
        /// direct cast.
        /// </summary>
        public static void SetBackToMainProperty(DependencyObject d, bool use)
        {
            d.SetValue(BackToMainProperty, use);
        }

        public static bool GetBackToMainProperty(DependencyObject d)
        {
            return (bool)d.GetValue(BackToMainProperty);
        }

        public static void SetRefreshMiniSelectPageProperty(DependencyObject d, bool use)
        {
            d.SetValue(RefreshMiniSelectPageProperty, use);
        }

        public static bool GetRefreshMiniSelectProperty(DependencyObject d)
        {
            return (bool)d.GetValue(RefreshMiniSelectPageProperty);
        }

        public static void SetFirstTimeProperty(DependencyObject d, bool use)
        {
            d.SetValue(FirstTimeProperty, use);
        }

        public static bool GetFirstTimeProperty(DependencyObject d)
        {
            return (bool)d.GetValue(FirstTimeProperty);
        }

        public static void SetMiniviewContextProperty(DependencyObject d, CTSoundCore._etContext use)
        {
            d.SetValue(MiniviewContextProperty, use);
        }

        public static CTSoundCore._etContext GetMiniviewContextProperty(DependencyObject d)
        {
            return (CTSoundCore._etContext)d.GetValue(MiniviewContextProperty);
        }

        /// <summary>
        /// Handles the notifications that the MiniviewContext property has changed.
        /// </summary>
        /// <param name="depObj">The object that the property was retrieved from.</param>
        /// <param name="args">Provides information about the updated property value.</param>
        private static void OnContextChanged(DependencyObject depObj, DependencyPropertyChangedEventArgs args)
        {
        }
        #endregion
        #region fields
        /// <summary>
        /// Opaque colour for the text of a button whose feature is enabled; the constructor turns
        /// it into selectedButtonBrush once.
        /// </summary>
        private Color selectedButton = Color.FromArgb(0xFF, 0x33, 0xbf, 0xe6);
        /// <summary>
        /// Name of the current-user registry value that stores the last shown feature mode as a
        /// decimal integer string.
        /// </summary>
        private const string RegKeyItemIndex = "ItemIndex";
        private MalcolmControl malCtrl;
        private SolidColorBrush selectedButtonBrush;
        /// <summary>
        /// Starts as Unknown, so the first SelectFeaturePage call for any real page differs from it
        /// and navigates the frame.
        /// </summary>
        private MiniviewFeaturesId currentId = MiniviewFeaturesId.Unknown;
        /// <summary>
        /// Indexed by casting a MiniviewFeaturesId to int, so THX, MicSetting and Profile must map
        /// to 0, 1 and 2 in some order, or the constructor throws IndexOutOfRangeException.
        /// </summary>
        private System.Windows.Controls.Page[] miniviewPageList;
        public MiniviewTHXPage MiniTHXPage;
        public MiniviewMicSettingPage MiniMicPage;
        public MiniviewProfilePage MiniProfilePage;
        private Storyboard changePage;
        /// <summary>
        /// InitializeMasterOnOff sets this to true; UpdateMasterOnOff does nothing while it is
        /// false.
        /// </summary>
        private bool boolControlExist;
        /// <summary>
        /// A toggle supplied from outside through the public UpdateMasterOnOff overload; the
        /// parameterless UpdateMasterOnOff pushes the master on/off value into it.
        /// </summary>
        private System.Windows.Controls.Primitives.ToggleButton BtnMiniMainPageApTHXOnOff;
        /// <summary>
        /// GetTHXFeatureStatus raises this to true when at least one feature is supported, and
        /// nothing in this class lowers it; while it is false, ShowFeature and ShowEQOnTimer return
        /// at once.
        /// </summary>
        private bool boolEnable = false;
        /// <summary>
        /// The feature now shown in the frame, or THXEffectInactive while the EQ animation is
        /// showing instead.
        /// </summary>
        private THXEffectControl.THXEffectMode CurrentMode = THXEffectControl.THXEffectMode.THXEffectInactive;
        /// <summary>
        /// The feature that was shown before the EQ animation took over; ShowFeature(LastMode)
        /// brings it back.
        /// </summary>
        private THXEffectControl.THXEffectMode LastMode = THXEffectControl.THXEffectMode.THXEffectInactive;
        /// <summary>
        /// One timer is reused for every four-second countdown; ShowEQOnTimer attaches its Tick
        /// handler.
        /// </summary>
        private System.Windows.Threading.DispatcherTimer EQTimer = new System.Windows.Threading.DispatcherTimer();
        private const int ModeEQ = 0;
        /// <summary>
        /// Backing field for EQEnabled. It is true by default, so hover and timer handling run
        /// unless a caller turns them off.
        /// </summary>
        private bool _EQEnabled = true;

        //Defect 5731 Update THXOnOff Status throughout the system
        public delegate void UpdateTHXStatus();
        /// <summary>
        /// Invoked with no arguments at the end of GetTHXFeatureStatus outside internal-test runs,
        /// after the feature states have been copied.
        /// </summary>
        public UpdateTHXStatus EventUpdateTHX;

        #endregion

        /// <summary>
        /// Creates the three sub-pages once and keeps them for the page's lifetime, so navigating
        /// back to one shows the same instance. Only the profile page gets profileMng; the THX and
        /// microphone pages share aCtrl.
        /// </summary>
        public MiniviewSelectionPage(MalcolmControl aCtrl, MalcolmProfile profileMng)
        {
            InitializeComponent();
            malCtrl = aCtrl;
            // Built once, so every enabled button shares one brush instance.
            selectedButtonBrush = new SolidColorBrush(selectedButton);

            MiniTHXPage = new MiniviewTHXPage(aCtrl);
            MiniProfilePage = new MiniviewProfilePage(profileMng);
            MiniMicPage = new MiniviewMicSettingPage(aCtrl);
            miniviewPageList = new System.Windows.Controls.Page[3];
            miniviewPageList[(int)MiniviewFeaturesId.THX] = MiniTHXPage;
            miniviewPageList[(int)MiniviewFeaturesId.MicSetting] = MiniMicPage;
            miniviewPageList[(int)MiniviewFeaturesId.Profile] = MiniProfilePage;
        }

        /// <summary>
        /// Plays the storyboard that returns to the selection view, then re-reads the master switch
        /// and every feature state. It has no effect while FirstTime is still true.
        /// </summary>
        public void ResetPage()
        {
            // Check that the page is not being initialized
            if (!GetFirstTimeProperty(this))
            {
                DefaultToSelect();
                RefreshSelection();
            }
        }

        private void RefreshSelection()
        {
            // Reads the master state first, then the five features; GetTHXFeatureStatus also
            // refreshes the EQ control's enable flag and fires EventUpdateTHX.
            UpdateMasterOnOff();
            GetTHXFeatureStatus();
        }

        /// <summary>
        /// Note: used to update the status of the controls on the page
        /// You can not just simply update your page, you need also to update
        /// the miniview 
        /// Please use Object.SetValue(RefreshMiniSelectPageProperty, true);
        /// and don't forget Get it back to false
        /// </summary>
        public void RefreshTHXPage(MalcolmControlID AID)
        {
            // Each feature case does two things. When the THX sub-page currently shows that
            // feature, it asks that page to reload its enable and value controls. In every case it
            // then reads the enable state back and copies it into both the sub-page property and
            // this page's toggle item. For example, a THXBassValue change while the sub-page shows
            // Crystalizer leaves the sub-page alone but still resyncs the speaker toggle.
            switch (AID)
            {
                case MalcolmControlID.THXMasterOnOff:
                    // Marks the external toggle as usable before pushing the value, since
                    // UpdateMasterOnOff skips its work until then.
                    InitializeMasterOnOff();
                    UpdateMasterOnOff();
                    break;
                case MalcolmControlID.THXSurroundEnable:
                case MalcolmControlID.THXSurroundValue:
                    // The sub-page's THX type property records which feature it is showing, so
                    // only a matching change reloads it.
                    if (MiniviewTHXPage.GetTHXTypeProperty(MiniTHXPage) == MiniviewTHXSetting.Surround)
                        MiniTHXPage.UpdateFeature(MalcolmControlID.THXSurroundEnable,
                            MalcolmControlID.THXSurroundValue,
                            THXEffectControl.THXEffectMode.THXEffectSurround);

                    if (MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXSurroundEnable, THXMiniApSurround))
                    {
                        MiniviewTHXPage.SetSurroundEnabledProperty(MiniTHXPage, true);
                        THXMiniApSurround.IsChecked = true;
                    }
                    else
                    {
                        MiniviewTHXPage.SetSurroundEnabledProperty(MiniTHXPage, false);
                        THXMiniApSurround.IsChecked = false;
                    }
                    break;
                case MalcolmControlID.THXCrystalEnable:
                case MalcolmControlID.THXCrystalValue:
                    if (MiniviewTHXPage.GetTHXTypeProperty(MiniTHXPage) == MiniviewTHXSetting.Crystalizer)
                        MiniTHXPage.UpdateFeature(MalcolmControlID.THXCrystalEnable,
                            MalcolmControlID.THXCrystalValue,
                        THXEffectControl.THXEffectMode.THXEffectCrystalizer);

                    if (MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXCrystalEnable, THXMiniApCrystalizer))
                    {
                        MiniviewTHXPage.SetCrystalizerEnabledProperty(MiniTHXPage, true);
                        THXMiniApCrystalizer.IsChecked = true;

                    }
                    else
                    {
                        MiniviewTHXPage.SetCrystalizerEnabledProperty(MiniTHXPage, false);
                        THXMiniApCrystalizer.IsChecked = false;
                    }
                    break;
                case MalcolmControlID.THXBassEnable:
                case MalcolmControlID.THXBassValue:
                    if (MiniviewTHXPage.GetTHXTypeProperty(MiniTHXPage) == MiniviewTHXSetting.Bass)
                        MiniTHXPage.UpdateFeature(MalcolmControlID.THXBassEnable, MalcolmControlID.THXBassValue,
                            THXEffectControl.THXEffectMode.THXEffectBass);

                    if (MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXBassEnable, THXMiniApSpeaker))
                    {
                        MiniviewTHXPage.SetBassEnabledProperty(MiniTHXPage, true);
                        THXMiniApSpeaker.IsChecked = true;
                    }
                    else
                    {
                        MiniviewTHXPage.SetBassEnabledProperty(MiniTHXPage, false);
                        THXMiniApSpeaker.IsChecked = false;
                    }
                    break;
                case MalcolmControlID.THXDlgPlusEnable:
                case MalcolmControlID.THXDlgPlusValue:
                    if (MiniviewTHXPage.GetTHXTypeProperty(MiniTHXPage) == MiniviewTHXSetting.DialogPlus)
                        MiniTHXPage.UpdateFeature(MalcolmControlID.THXDlgPlusEnable, MalcolmControlID.THXDlgPlusValue,
                            THXEffectControl.THXEffectMode.THXEffectDialogPlus);

                    if (MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXDlgPlusEnable, THXMiniApDialogPlus))
                    {
                        MiniviewTHXPage.SetDialogPlusEnabledProperty(MiniTHXPage, true);
                        THXMiniApDialogPlus.IsChecked = true;
                    }
                    else
                    {
                        MiniviewTHXPage.SetDialogPlusEnabledProperty(MiniTHXPage, false);
                        THXMiniApDialogPlus.IsChecked = false;
                    }
                    break;
                case MalcolmControlID.THXSmrtVolEnable:
                case MalcolmControlID.THXSmrtVolValue:
                // A mode change takes the same SmartVolume path, since only the enable and value
                // controls are reloaded.
                case MalcolmControlID.THXSmrtVolMode:
                    if (MiniviewTHXPage.GetTHXTypeProperty(MiniTHXPage) == MiniviewTHXSetting.SmartVolume)
                        MiniTHXPage.UpdateFeature(MalcolmControlID.THXSmrtVolEnable, MalcolmControlID.THXSmrtVolValue,
                            THXEffectControl.THXEffectMode.THXEffectSmartVolume);

                    if (MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXSmrtVolEnable, THXMiniApSmartVol))
                    {
                        MiniviewTHXPage.SetSmartVolEnabledProperty(MiniTHXPage, true);
                        THXMiniApSmartVol.IsChecked = true;
                    }
                    else
                    {
                        MiniviewTHXPage.SetSmartVolEnabledProperty(MiniTHXPage, false);
                        THXMiniApSmartVol.IsChecked = false;
                    }
                    // Queries the enable state again to colour the SmartVolume button; none of the
                    // other cases recolour their button here.
                    ChangedSmartVolColor(MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXSmrtVolEnable, THXMiniApSmartVol));
                    break;
                // Ids without a case here are ignored.
                default:
                    break;
            }
        }

        private void InitializeMasterOnOff()
        {

            // Assume that these are addressable at this point
            //  This is now a requirement for SBVSurDec native DLL
                boolControlExist = true;

        }

        private void UpdateMasterOnOff()
        {
            // Hands the master on/off control id and the external toggle to MalcolmUtil, which
            // sets the toggle from that control.
            if (boolControlExist)
                MalcolmUtil.UpdateToggleButtonValue(MalcolmControlID.THXMasterOnOff, BtnMiniMainPageApTHXOnOff);
        }

        /// <summary>
        /// GetTHXFeatureStatus must come before InitializeTHXFeatureControls, because boolEnable
        /// decides whether ShowFeature and ShowEQOnTimer do anything.
        /// </summary>
        private void MiniviewSelection_Loaded(object sender, RoutedEventArgs e)
        {
            // InitializeMasterOnOff must run first, since UpdateMasterOnOff skips its work while
            // boolControlExist is false.
            InitializeMasterOnOff();
            UpdateMasterOnOff();
            GetTHXFeatureStatus();
            InitializeTHXFeatureControls();
        }

        private void DefaultToSelect()
        {
            // FindResource throws ResourceReferenceKeyNotFoundException if the named storyboard is
            // missing from the page's resources; the same holds for every storyboard lookup below.
            changePage = (Storyboard)this.FindResource("PageToSelectionBackApollo");
            changePage.Begin();
        }

        private void GetTHXOnOffStatus()
        {
        }

        /// <summary>
        /// Uses the same pattern for each of the five features. An unsupported feature has its grid
        /// row collapsed to zero height and its toggle item disabled; a supported one has its
        /// enable state read, stored on the THX sub-page and mirrored in the toggle item. Example:
        /// with only Surround and Bass supported, three rows collapse and boolEnable becomes true,
        /// so the EQ control is enabled and the hover and timer logic runs. With none supported,
        /// boolEnable keeps its earlier value.
        /// </summary>
        private void GetTHXFeatureStatus()
        {

            // Check if the feature is supported
            if (!MalcolmUtil.ValidateFeature(MalcolmControlID.THXSurroundEnable))
            {
                RowApSurround.Height = new GridLength(0);
                THXMiniApSurround.ItemIsEnabled = false;
            }
            else
            {
                MiniviewTHXPage.SetSurroundEnabledProperty(MiniTHXPage, MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXSurroundEnable, THXMiniApSurround));
                // Reads back the property just written instead of repeating the query, so the
                // toggle and the sub-page agree.
                THXMiniApSurround.IsChecked = MiniviewTHXPage.GetSurroundEnabledProperty(MiniTHXPage);
                boolEnable = true;
            }

            if (!MalcolmUtil.ValidateFeature(MalcolmControlID.THXCrystalEnable))
            {
                RowApCrystalizer.Height = new GridLength(0);
                THXMiniApCrystalizer.ItemIsEnabled = false;
            }
            else
            {

                MiniviewTHXPage.SetCrystalizerEnabledProperty(MiniTHXPage, MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXCrystalEnable, THXMiniApCrystalizer));
                THXMiniApCrystalizer.IsChecked = MiniviewTHXPage.GetCrystalizerEnabledProperty(MiniTHXPage);
                boolEnable = true;
            }
            if (!MalcolmUtil.ValidateFeature(MalcolmControlID.THXBassEnable))
            {
                RowApSpeaker.Height = new GridLength(0);
                THXMiniApSpeaker.ItemIsEnabled = false;
            }
            else
            {

                MiniviewTHXPage.SetBassEnabledProperty(MiniTHXPage, MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXBassEnable, THXMiniApSpeaker));
                THXMiniApSpeaker.IsChecked = MiniviewTHXPage.GetBassEnabledProperty(MiniTHXPage);
                boolEnable = true;
            }

            if (!MalcolmUtil.ValidateFeature(MalcolmControlID.THXDlgPlusEnable))
            {
                RowApDialogPlus.Height = new GridLength(0);
                THXMiniApDialogPlus.ItemIsEnabled = false;
            }
            else
            {

                MiniviewTHXPage.SetDialogPlusEnabledProperty(MiniTHXPage, MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXDlgPlusEnable, THXMiniApDialogPlus));
                THXMiniApDialogPlus.IsChecked = MiniviewTHXPage.GetDialogPlusEnabledProperty(MiniTHXPage);
                boolEnable = true;
            }
            if (!MalcolmUtil.ValidateFeature(MalcolmControlID.THXSmrtVolEnable))
            {
                RowApSmartVol.Height = new GridLength(0);
                THXMiniApSmartVol.ItemIsEnabled = false;
            }
            else
            {

                MiniviewTHXPage.SetSmartVolEnabledProperty(MiniTHXPage, MalcolmUtil.UpdateFeatureValue(MalcolmControlID.THXSmrtVolEnable, THXMiniApSmartVol));
                THXMiniApSmartVol.IsChecked = MiniviewTHXPage.GetSmartVolEnabledProperty(MiniTHXPage);
                boolEnable = true;
            }
            // Internal-test runs skip the EQ enable flag and the event; the rows and toggles above
            // are updated either way.
            if (!MalcolmUtil.IsInternalTest())
            {
                // This overwrites whatever EQEnabled last wrote to the same control property.
                UcEQ.ControlEnabled = boolEnable;

                //Defect 5731 Update THXOnOff Status throughout the system
                if (EventUpdateTHX != null)
                    EventUpdateTHX();
            }

        }

        /// <summary>
        /// The five feature handlers share one order: set which effect the THX sub-page shows,
        /// bring that sub-page into the frame, then refresh it so it reloads for the new effect.
        /// ShowFeature also calls them directly with this page as sender.
        /// </summary>
        private void BtnMiniSurround_Click(object sender, RoutedEventArgs e)
        {
            MiniviewTHXPage.SetTHXTypeProperty(MiniTHXPage, MiniviewTHXSetting.Surround);
            SelectFeaturePage(MiniviewFeaturesId.THX);
            MiniTHXPage.Refresh();
        }

        private void BtnMiniCrystalizer_Click(object sender, RoutedEventArgs e)
        {
            MiniviewTHXPage.SetTHXTypeProperty(MiniTHXPage, MiniviewTHXSetting.Crystalizer);
            SelectFeaturePage(MiniviewFeaturesId.THX);
            MiniTHXPage.Refresh();
        }

        private void BtnMiniSpeaker_Click(object sender, RoutedEventArgs e)
        {
            MiniviewTHXPage.SetTHXTypeProperty(MiniTHXPage, MiniviewTHXSetting.Bass);
            SelectFeaturePage(MiniviewFeaturesId.THX);
            MiniTHXPage.Refresh();
        }

        private void BtnSmartVol_Click(object sender, RoutedEventArgs e)
        {
            MiniviewTHXPage.SetTHXTypeProperty(MiniTHXPage, MiniviewTHXSetting.SmartVolume);
            SelectFeaturePage(MiniviewFeaturesId.THX);
            MiniTHXPage.Refresh();
        }

        private void BtnMiniDialogPlus_Click(object sender, RoutedEventArgs e)
        {
            MiniviewTHXPage.SetTHXTypeProperty(MiniTHXPage, MiniviewTHXSetting.DialogPlus);
            SelectFeaturePage(MiniviewFeaturesId.THX);
            MiniTHXPage.Refresh();
        }

        private void BtnMiniApTHXOnOff_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate state counts as off.
            if (BtnMiniApTHXOnOff.IsChecked == true)
            {
                BtnMiniTHXOnOffChecked();
            }
            else
            {
                BtnMiniTHXOnOffUnchecked();
            }
        }

        /// <summary>
        /// Only writes true for the master on/off control through the shared MalcolmControl; no
        /// toggle on this page changes here.
        /// </summary>
        private void BtnMiniTHXOnOffChecked()
        {

            //Defect 5731 Update THXOnOff Status throughout the system
            malCtrl.SetParamBool(MalcolmControlID.THXMasterOnOff, true);


        }

        private void BtnMiniTHXOnOffUnchecked()
        {

            //Defect 5731 Update THXOnOff Status throughout the system
            malCtrl.SetParamBool(MalcolmControlID.THXMasterOnOff, false);


        }

        private void ChangedTHXFeatureEnable(bool ena)
        {
            BtnMiniApSurround.IsEnabled = ena;
            BtnMiniApCrystalizer.IsEnabled = ena;
            BtnMiniApSpeaker.IsEnabled = ena;
            BtnMiniApDialogPlus.IsEnabled = ena;
            BtnMiniApSmartVol.IsEnabled = ena;

            THXMiniApCrystalizer.ItemIsEnabled = ena;
            THXMiniApDialogPlus.ItemIsEnabled = ena;
            THXMiniApSmartVol.ItemIsEnabled = ena;
            THXMiniApSpeaker.ItemIsEnabled = ena;
            THXMiniApSurround.ItemIsEnabled = ena;
        }

        private void BtnMiniMic_Click(object sender, RoutedEventArgs e)
        {
            // The BackToMain flag is consumed only when the microphone page is already current. In
            // that case the page is refreshed once and the flag cleared; otherwise the flag stays
            // set for a later click.
            if (GetBackToMainProperty(this) && currentId == MiniviewFeaturesId.MicSetting)
            {
                MiniMicPage.Refresh();
                SetBackToMainProperty(this, false);
            }
            SelectFeaturePage(MiniviewFeaturesId.MicSetting);
        }

        private void BtnMiniProfile_Click(object sender, RoutedEventArgs e)
        {
            // Unlike the microphone entry, no refresh happens here; SelectFeaturePage navigates
            // only when the profile page is not already current.
            SelectFeaturePage(MiniviewFeaturesId.Profile);
        }

        #region common
        ////change page

        private void SelectFeaturePage(MiniviewFeaturesId id)
        {
            // Navigates only when the page changes, so choosing the shown page again keeps its
            // state; the opening storyboard plays in both cases.
            if (currentId != id)
            {
                currentId = id;
                MiniFeatureFrame.Navigate(miniviewPageList[(int)id]);
            }

            changePage = (Storyboard)this.FindResource("SelectionToPageApollo");
            changePage.Begin();
        }

        /// <summary>
        /// Recolours only the button for the effect currently set on the THX page, using that
        /// effect's enabled flag.
        /// </summary>
        private void ChangedOneButtonColor()
        {
            switch (MiniviewTHXPage.GetTHXTypeProperty(MiniTHXPage))
            {
                case MiniviewTHXSetting.Surround:
                    ChangedSurroundColor(MiniviewTHXPage.GetSurroundEnabledProperty(MiniTHXPage));
                    break;
                case MiniviewTHXSetting.Crystalizer:
                    ChangedCrystalizerColor(MiniviewTHXPage.GetCrystalizerEnabledProperty(MiniTHXPage));
                    break;
                case MiniviewTHXSetting.Bass:
                    ChangedSpeakerColor(MiniviewTHXPage.GetBassEnabledProperty(MiniTHXPage));
                    break;
                case MiniviewTHXSetting.SmartVolume:
                    ChangedSmartVolColor(MiniviewTHXPage.GetSmartVolEnabledProperty(MiniTHXPage));
                    break;
                case MiniviewTHXSetting.DialogPlus:
                    ChangedDialogPlusColor(MiniviewTHXPage.GetDialogPlusEnabledProperty(MiniTHXPage));
                    break;
            }
        }

        /// <summary>
        /// Sets all five buttons to one colour; ChangedOneButtonColor is the per-feature version.
        /// </summary>
        private void ChangedAllButtonForeground(bool active)
        {
            ChangedSurroundColor(active);

            ChangedCrystalizerColor(active);

            ChangedSpeakerColor(active);

            ChangedDialogPlusColor(active);

            ChangedSmartVolColor(active);
        }

        private void ChangedButtonColor(bool active, System.Windows.Controls.Button changedButton)
        {
            // Enabled features get the selected brush; disabled ones get plain white.
            if (active)
                changedButton.Foreground = selectedButtonBrush;
            else
                changedButton.Foreground = Brushes.White;
        }

        private void ChangedSurroundColor(bool active)
        {
            ChangedButtonColor(active, BtnMiniApSurround);
        }

        private void ChangedCrystalizerColor(bool active)
        {
            ChangedButtonColor(active, BtnMiniApCrystalizer);
        }

        private void ChangedSpeakerColor(bool active)
        {
            ChangedButtonColor(active, BtnMiniApSpeaker);
        }

        private void ChangedDialogPlusColor(bool active)
        {
            ChangedButtonColor(active, BtnMiniApDialogPlus);
        }

        private void ChangedSmartVolColor(bool active)
        {
            ChangedButtonColor(active, BtnMiniApSmartVol);
        }
        #endregion
        #region button click;

        private void BtnProfileBack_Click(object sender, RoutedEventArgs e)
        {
            // Only the THX sub-page affects button colours, so the current effect's button is
            // recoloured from its enable flag before the page closes. The timer tick also calls
            // this handler, passing the timer as sender.
            if (currentId == MiniviewFeaturesId.THX)
            {
                ChangedOneButtonColor();
            }

            changePage = (Storyboard)this.FindResource("PageToSelectionApollo");
            changePage.Begin();
        }
        #endregion



        #region Animation
        private void BtnSelectionMiniTHX_Checked(object sender, RoutedEventArgs e)
        {
            // The feature list opens and closes through storyboards looked up by name in the page
            // resources.
            changePage = (Storyboard)this.FindResource("THXFeatureOpen");
            changePage.Begin();
        }

        private void BtnSelectionMiniTHX_Unchecked(object sender, RoutedEventArgs e)
        {
            changePage = (Storyboard)this.FindResource("THXFeatureClose");
            changePage.Begin();
        }

        #endregion

        #region THX Feature Controls

        private void THXFeatureItem_Button_Click(object sender, RoutedEventArgs e)
        {
            THXFeatureItem item = sender as THXFeatureItem;
            // Does nothing when the clicked item's mode is already shown, so repeated clicks on
            // the current feature neither re-navigate nor rewrite the registry.
            if (CurrentMode != item.Mode)
            {
                ShowFeature(item.Mode);
            }
        }

        private void THXFeatureItem_CheckBox_Click(object sender, RoutedEventArgs e)
        {
            THXFeatureItem item = (THXFeatureItem)sender;
            // Shows the item's feature first, so a checkbox click also brings that effect into
            // view; then the item's checked state is written to the THX sub-page for that mode.
            THXFeatureItem_Button_Click(sender, e);
            MiniTHXPage.SetFeatureEnabled(item.Mode, item.IsChecked);
        }

        public void UpdateMasterOnOff(System.Windows.Controls.Primitives.ToggleButton button)
        {
            // This is the only place BtnMiniMainPageApTHXOnOff is assigned; the toggle is synced
            // at once afterwards.
            BtnMiniMainPageApTHXOnOff = button;

            InitializeMasterOnOff();
            UpdateMasterOnOff();
        }

        public void THXOnOff(bool? IsChecked)
        {
            // A public route to the same master writes that the on/off button makes; null counts
            // as off.
            if (IsChecked == true)
            {
                this.BtnMiniTHXOnOffChecked();
            }
            else
            {
                this.BtnMiniTHXOnOffUnchecked();
            }
        }

        private void DisableTHXEffectButtonList()
        {
            //The following buttons are not suppose to use in Apollo GUI, Disable and Hide them in this page
            this.BtnProfileBack.Visibility = Visibility.Collapsed;
            // These controls are hidden rather than removed, so the code that still sets their
            // colours and enabled state keeps valid targets.
            this.BtnMiniApTHXOnOff.Visibility = Visibility.Collapsed;
            this.LblMiniApTHXOnOff.Visibility = Visibility.Collapsed;
            this.BtnMiniApSurround.Visibility = Visibility.Collapsed;
            this.BtnMiniApCrystalizer.Visibility = Visibility.Collapsed;
            this.BtnMiniApSpeaker.Visibility = Visibility.Collapsed;
            this.BtnMiniApSmartVol.Visibility = Visibility.Collapsed;
            this.BtnMiniApDialogPlus.Visibility = Visibility.Collapsed;
        }

        private void InitializeTHXFeatureControls()
        {
            // Each toggle item needs its Mode before use, because the click handlers pass
            // item.Mode to ShowFeature and SetFeatureEnabled.
            DisableTHXEffectButtonList();
            THXMiniApCrystalizer.Mode = THXEffectControl.THXEffectMode.THXEffectCrystalizer;
            THXMiniApDialogPlus.Mode = THXEffectControl.THXEffectMode.THXEffectDialogPlus;
            THXMiniApSmartVol.Mode = THXEffectControl.THXEffectMode.THXEffectSmartVolume;
            THXMiniApSpeaker.Mode = THXEffectControl.THXEffectMode.THXEffectBass;
            THXMiniApSurround.Mode = THXEffectControl.THXEffectMode.THXEffectSurround;

            LastMode = GetSelectedMode();
            // CurrentMode starts as Inactive, so on load this always switches to the stored
            // feature, and the timer below returns to the EQ animation after four seconds.
            ShowFeature(LastMode);
            ShowEQOnTimer();
        }

        private void SetCurrentFeatureItemFocus(bool focus)
        {
            THXEffectControl.THXEffectMode mode;
            // Falls back to LastMode while the EQ animation shows, because CurrentMode is then
            // Inactive. Example: after a tick that leaves LastMode at Bass, ShowFeature(Bass)
            // first clears focus on the speaker item, then sets CurrentMode to Bass and focuses
            // that same item again.
            if (CurrentMode != THXEffectControl.THXEffectMode.THXEffectInactive)
                mode = CurrentMode;
            else
                mode = LastMode;

            // Modes without a case here, including Inactive, change no focus.
            switch (mode)
            {
                case THXEffectControl.THXEffectMode.THXEffectBass:
                    THXMiniApSpeaker.ItemFocus = focus;
                    break;
                case THXEffectControl.THXEffectMode.THXEffectCrystalizer:
                    THXMiniApCrystalizer.ItemFocus = focus;
                    break;
                case THXEffectControl.THXEffectMode.THXEffectDialogPlus:
                    THXMiniApDialogPlus.ItemFocus = focus;
                    break;
                case THXEffectControl.THXEffectMode.THXEffectSmartVolume:
                    THXMiniApSmartVol.ItemFocus = focus;
                    break;
                case THXEffectControl.THXEffectMode.THXEffectSurround:
                    THXMiniApSurround.ItemFocus = focus;
                    break;
            }
        }

        /***
         * Do not show eq animation when mousecursor is on page
         **/
        private void MiniviewSelection_MouseEnter(object sender, MouseEventArgs e)
        {
            // Hover handling runs only while EQEnabled is true.
            if (EQEnabled)
            {
                // When the EQ animation is showing, entering restores the last feature. When a
                // feature is already showing, the pending countdown is stopped so the feature
                // stays visible while the pointer is over the page.
                if (CurrentMode == THXEffectControl.THXEffectMode.THXEffectInactive)
                {
                    ShowFeature(LastMode);
                }
                else
                {
                    EQTimer.Stop();
                }
            }
        }

        /***
         * When the cursor move away from this page, show eq animation after 4 seconds
         **/
        private void MiniviewSelection_MouseLeave(object sender, MouseEventArgs e)
        {
            if (EQEnabled)
            {
                // Restarts the four-second countdown; ShowEQOnTimer keeps a single Tick handler,
                // so repeated leaves do not stack handlers.
                ShowEQOnTimer();
            }
        }

        /***
         * After display featrue configuare content for some seconds, switch back to eq animation
         **/
        private void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // Acts as a one-shot: it returns the frame to the selection view, stops the timer,
            // shows and starts the EQ animation, and moves the shown feature into LastMode.
            if (EQEnabled)
            {
                BtnProfileBack_Click(sender, new RoutedEventArgs());
                EQTimer.Stop();
                UcEQ.Visibility = Visibility.Visible;
                UcEQ.StartStopPlaying(true);
                // Skipped when the EQ is already showing, such as after a leave while Inactive, so
                // LastMode is never overwritten with Inactive.
                if (CurrentMode != THXEffectControl.THXEffectMode.THXEffectInactive)
                {
                    LastMode = CurrentMode;
                    CurrentMode = THXEffectControl.THXEffectMode.THXEffectInactive;
                }
            }
        }

        public void ShowFeature(THXEffectControl.THXEffectMode mode)
        {
            // Returns at once while no feature has been found supported.
            if (!boolEnable)
                return;

            /*** Stop eq animation when display featrue configuare content***/
            UcEQ.StartStopPlaying(false);
            // The EQ animation is stopped and hidden even when the mode is already shown; item
            // focus, the frame and the registry change only when the mode differs.
            UcEQ.Visibility = Visibility.Collapsed;

            if (CurrentMode != mode)
            {
                // Clears focus before CurrentMode changes, so it applies to the item of the
                // previous mode.
                SetCurrentFeatureItemFocus(false);

                CurrentMode = mode;
                switch (mode)
                {
                    case THXEffectControl.THXEffectMode.THXEffectBass:
                        BtnMiniSpeaker_Click(this, new RoutedEventArgs());
                        break;
                    case THXEffectControl.THXEffectMode.THXEffectCrystalizer:
                        BtnMiniCrystalizer_Click(this, new RoutedEventArgs());
                        break;
                    case THXEffectControl.THXEffectMode.THXEffectDialogPlus:
                        BtnMiniDialogPlus_Click(this, new RoutedEventArgs());
                        break;
                    case THXEffectControl.THXEffectMode.THXEffectSmartVolume:
                        BtnSmartVol_Click(this, new RoutedEventArgs());
                        break;
                    case THXEffectControl.THXEffectMode.THXEffectSurround:
                        BtnMiniSurround_Click(this, new RoutedEventArgs());
                        break;
                }

                SetCurrentFeatureItemFocus(true);

                //Remember this last selection for next time use
                SetSelectedMode(mode);
            }

        }

        public void ShowLastSelectFeature()
        {
            // A public wrapper that restores the feature remembered before the EQ animation took
            // over.
            ShowFeature(LastMode);
        }

        public void ShowEQOnTimer()
        {
            if (!boolEnable)
                return;

            // Detaching before attaching keeps exactly one Tick handler however many times this
            // runs; removing a handler that was never attached is a no-op for .NET events.
            EQTimer.Tick -= new EventHandler(DispatcherTimer_Tick);
            EQTimer.Tick += new EventHandler(DispatcherTimer_Tick);
            EQTimer.Interval = new TimeSpan(0, 0, 4); //4 Seconds 
            EQTimer.Start();
        }

        /// <summary>
        /// Enable or disable the EQ control
        /// </summary>
        public bool EQEnabled
        {
            get { return _EQEnabled; }
            set
            {
                // Pushes the flag straight to the EQ control. GetTHXFeatureStatus also writes that
                // control property, so whichever runs last decides it.
                _EQEnabled = value;
                UcEQ.ControlEnabled = _EQEnabled;

            }
        }

        #endregion

        private THXEffectControl.THXEffectMode GetSelectedMode()
        {
            THXEffectControl.THXEffectMode mode = THXEffectControl.THXEffectMode.THXEffectSurround;
            // An empty result means nothing was stored yet, so Surround is written back as the
            // default below.
            string storedIndex = MalcolmUtil.GetCurrentUserRegistryKey("", RegKeyItemIndex, "");
            if (storedIndex != "")
            {
                // A non-numeric stored string makes Convert.ToInt32 throw FormatException, and
                // nothing here catches it.
                int index = Convert.ToInt32(storedIndex);
                // A stored number outside the numeric range from THXEffectSurround to
                // THXEffectDialogPlus falls back to Surround.
                if (index > (int)THXEffectControl.THXEffectMode.THXEffectDialogPlus || index < (int)THXEffectControl.THXEffectMode.THXEffectSurround)
                {
                    mode = THXEffectControl.THXEffectMode.THXEffectSurround;
                }
                else
                {
                    mode = (THXEffectControl.THXEffectMode)index;
                }
            }
            else
            {
                SetSelectedMode(mode);
            }

            return mode;
        }

        private void SetSelectedMode(THXEffectControl.THXEffectMode mode)
        {
            // Writes the mode's integer value as a decimal string, the form that GetSelectedMode
            // parses back.
            MalcolmUtil.SetCurrentUserRegistryKey("", RegKeyItemIndex, ((int)mode).ToString());
        }

        //Defect 5795 Widgets Don't Initialize to Proper State
        public void ResetEQControl()
        {
            // Passes the reset straight to the EQ control; nothing else on this page changes.
            UcEQ.ResetEQ();
        }
    }
}
