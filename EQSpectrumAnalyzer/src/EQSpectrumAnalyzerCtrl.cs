/*
 * Draws a WPF bar spectrum display on a Canvas supplied by the control template, using per-bar
 * level values that a native library pushes through a callback. StartStopPlaying passes
 * SpectrumCallback to AudioFreqStart and starts a DispatcherTimer. The callback copies 16 native
 * values into m_arraydChannelData, either straight or mirrored about the centre, and each timer
 * tick runs UpdateSpectrum to resize and move the existing rectangles. UpdateBarLayout throws away
 * and rebuilds every Rectangle, its brush, the bar edge index tables and the peak array; it runs
 * when the template is applied, on size changes, on every render and when most appearance
 * properties change. The four shape lists share one index per bar, and drawing assumes the layout
 * was built with the current BarCount. Nothing is drawn until OnApplyTemplate has found the
 * canvas, and after playback stops the timer keeps drawing zero-height bars while the peaks fall,
 * then stops itself.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace EQSpectrumAnalyzer
{
    /// <summary>
    /// The TemplatePart attribute tells designers which named part the template should contain. Its
    /// name string must match the one OnApplyTemplate passes to GetTemplateChild, or no canvas is
    /// found.
    /// </summary>
    [TemplatePart(Name = "TemplatePart_EQSpectrumAnalyzerCtrlCanvas", Type = typeof(Canvas))]
    [DisplayName("EQSpectrumAnalyzerCtrl")]
    [Description("Displays audio level and frequency data.")]
    [ToolboxItem(true)]
    public class EQSpectrumAnalyzerCtrl : Control
    {
        /// <summary>
        /// Decibel floor and ceiling. Their difference, 90, is also used as the gradient angle.
        /// </summary>
        private const double k_dMinDBValue = -90.0;
        private const double k_dMaxDBValue = 0.0;
        private const double k_dDBScale = (k_dMaxDBValue - k_dMinDBValue);

        private const int k_nScaleFactorLinear = 9;
        private const int k_nScaleFactorSqr = 2;

        /// <summary>
        /// The channel value that maps to a full-height bar.
        /// </summary>
        private const int k_nDataMaxValue = 64;

        /// <summary>
        /// Starts the native session and registers the callback it will call with each block of
        /// level data. StartStopPlaying treats a zero return as a failed start. The Cdecl
        /// convention here must match the native export.
        /// </summary>
        [DllImport("audfreq.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr AudioFreqStart(PAUDIOFREQCALLBACKPROC fAudioFreqCallbackProc);
        /// <summary>
        /// Ends the session identified by the handle AudioFreqStart returned. StartStopPlaying
        /// reports success only when this returns non-zero.
        /// </summary>
        [DllImport("audfreq.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        public static extern UInt32 AudioFreqEnd(UIntPtr hHandle);

        /// <summary>
        /// Holds one Rectangle per bar. UpdateBarLayout fills these lists and UpdateSpectrumShapes
        /// changes their margins and heights. Index i means the same bar in all four lists.
        /// </summary>
        private readonly List<Shape> m_listshapeBar = new List<Shape>();
        private readonly List<Shape> m_listshapePeak = new List<Shape>();

        /// <summary>
        /// The reflection lists stay empty when IsShowReflection is false. UpdateSpectrumShapes
        /// indexes them only under the same flag, so the flag must not change between a layout and
        /// a frame without a rebuild in between; every change handler for it does rebuild.
        /// </summary>
        private readonly List<Shape> m_listshapeReflectionBar = new List<Shape>();
        private readonly List<Shape> m_listshapeReflectionPeak = new List<Shape>();

        /// <summary>
        /// Stays null until OnApplyTemplate finds the template part. UpdateBarLayout and
        /// UpdateSpectrum do nothing while it is null.
        /// </summary>
        private Canvas m_canvasEQSpectrum;

        /// <summary>
        /// Drives the per-frame redraw. StartStopPlaying starts it, and UpdateSpectrumShapes stops
        /// it once playback has ended and every peak has decayed.
        /// </summary>
        private readonly DispatcherTimer m_timerAnimation;

        /// <summary>
        /// Bar width in pixels, set by UpdateBarLayout and never below 1. The layout and the
        /// per-frame positions both read it, so they place bars at the same x.
        /// </summary>
        private double m_dBarWidth = 1.0;

        /// <summary>
        /// Per-bar level values, indexed by bar number, written by SpectrumCallback and read once
        /// per frame. A value of k_nDataMaxValue fills the usable height. OnFFTComplexityChanged
        /// replaces this array, and until then it keeps its 2048 entries.
        /// </summary>
        private double[] m_arraydChannelData = new double[2048];

        /// <summary>
        /// Peak heights in pixels, not channel units, since each frame stores a bar's pixel height
        /// here before decaying it. Every UpdateBarLayout replaces it with a zeroed array.
        /// </summary>
        private double[] m_arraydChannelPeakData;

        /// <summary>
        /// Index range used to build the bar edge tables. SetFrequencyIndex sets it, and by default
        /// it covers 0 to 2047.
        /// </summary>
        private int m_nMaxFreqIndex = 2047;
        private int m_nMinFreqIndex = 0;
        /// <summary>
        /// Number of frequency indices per pixel of canvas width, recomputed on each layout.
        /// </summary>
        private double m_dBandWidth = 1.0;

        /// <summary>
        /// True between a successful native start and the next stop. While false, each frame draws
        /// zero-height bars.
        /// </summary>
        private bool m_bIsPlaying = false;

        /// <summary>
        /// Allocated with one entry per bar on each layout.
        /// </summary>
        private double[] m_arraydBarHeights;
        private double[] m_arraydPeakHeights;

        /// <summary>
        /// Entry i holds the upper frequency index of bar i. One table uses equal linear slices and
        /// the other a log spacing. Both end with m_nMaxFreqIndex.
        /// </summary>
        private int[] m_arraynMaxBarIndex;
        private int[] m_arraynMaxBarLogScaleIndex;

        /// <summary>
        /// Fraction of the canvas height given to the reflection, 0.01 to 1.0, set through
        /// ReflectionSizePercentage.
        /// </summary>
        private double m_dReflectionSizeRatio = 0.5;

        /// <summary>
        /// Non-zero while a native session started by AudioFreqStart is active. StartStopPlaying
        /// calls AudioFreqEnd with it.
        /// </summary>
        private UIntPtr m_hAudioFreqDLLHandle;

        /// <summary>
        /// Copies of IsMirrorStereoChannel and BarCount for SpectrumCallback, which runs on a
        /// native thread. Dependency properties can be read only on the thread that owns the
        /// control, so the constructor and the change handlers write these copies instead.
        /// </summary>
        private Boolean m_bIsMirrorStereoChannel;
        private int m_nBarCount;

        /// <summary>
        /// Keeps the delegate alive for as long as the native side may call it.
        /// </summary>
        private PAUDIOFREQCALLBACKPROC m_fSpectrumCallbackProc;

        private bool _ControlEnabled = true;

        // Create a delegate
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        public delegate void PAUDIOFREQCALLBACKPROC(IntPtr FreqBand);
        
        /// <summary>
        /// Setting false stops playback and also disables the control. Setting true re-enables it
        /// but does not restart playback.
        /// </summary>
        public Boolean ControlEnabled
        {
            // Returns the backing field rather than IsEnabled, so a change made directly to
            // IsEnabled is not reflected here.
            get { return _ControlEnabled; }

            set
            { 
                // Playback is stopped before the flag is cleared, because StartStopPlaying refuses
                // to act once the control is disabled.
                if (value == false)
                    StartStopPlaying(false);

                _ControlEnabled = value;
                this.IsEnabled = _ControlEnabled;
            }
        }

        /// <summary>
        /// Defaults to 20000. Coercion keeps it from falling below MinimumFrequency, and each
        /// change rebuilds the layout.
        /// </summary>
        public static readonly DependencyProperty MaximumFrequencyProperty = DependencyProperty.Register(
            "MaximumFrequency",
            typeof(Int32),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(20000, OnMaximumFrequencyChanged, OnCoerceMaximumFrequency));
        
        [Category("Common")]
        public Int32 MaximumFrequency
        {
            get
            {
                return (Int32)GetValue(MaximumFrequencyProperty);
            }
            set
            {
                SetValue(MaximumFrequencyProperty, value);
            }
        }

        /// <summary>
        /// WPF calls static callbacks. This one forwards to the virtual instance handler so
        /// subclasses can override it. If Obj is not this control type, nothing happens.
        /// </summary>
        private static void OnMaximumFrequencyChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnMaximumFrequencyChanged((Int32)EventArg.OldValue, (Int32)EventArg.NewValue);
        }

        /// <summary>
        /// Returns the value unchanged when Obj is not this control type. Otherwise the instance
        /// coercion decides.
        /// </summary>
        private static object OnCoerceMaximumFrequency(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceMaximumFrequency((Int32)value) : value;
        }

        protected virtual Int32 OnCoerceMaximumFrequency(Int32 value)
        {
            // Keeps the maximum above the minimum. With a minimum of 20, setting 10 yields 21.
            if (value < MinimumFrequency)
                return (MinimumFrequency + 1);

            // A maximum equal to the minimum passes unchanged, because the test above is strict.
            return value;
        }

        protected virtual void OnMaximumFrequencyChanged(Int32 oldValue, Int32 newValue)
        {
            // The rebuild computes bar edges from m_nMinFreqIndex and m_nMaxFreqIndex, which
            // SetFrequencyIndex sets. This property's value is not read there.
            UpdateBarLayout();
        }
        
        /// <summary>
        /// Defaults to 20. It is coerced to be non-negative, and each change re-coerces
        /// MaximumFrequency.
        /// </summary>
        public static readonly DependencyProperty MinimumFrequencyProperty = DependencyProperty.Register(
            "MinimumFrequency",
            typeof(Int32),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(20, OnMinimumFrequencyChanged, OnCoerceMinimumFrequency));

        [Category("Common")]
        public Int32 MinimumFrequency
        {
            get
            {
                return (Int32)GetValue(MinimumFrequencyProperty);
            }
            set
            {
                SetValue(MinimumFrequencyProperty, value);
            }
        }
        
        private static object OnCoerceMinimumFrequency(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceMinimumFrequency((Int32)value) : value;
        }

        private static void OnMinimumFrequencyChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnMinimumFrequencyChanged((Int32)EventArg.OldValue, (Int32)EventArg.NewValue);
        }

        protected virtual Int32 OnCoerceMinimumFrequency(Int32 value)
        {
            // For example, -5 becomes 0.
            if (value < 0)
                return 0;

            return value;
        }

        protected virtual void OnMinimumFrequencyChanged(Int32 oldValue, Int32 newValue)
        {
            // Re-checks the maximum against the new minimum once it is stored, so the two stay
            // ordered.
            this.CoerceValue(MaximumFrequencyProperty);

            UpdateBarLayout();
        }  
        
        /// <summary>
        /// Defaults to 32 bars. It is coerced to at least 1, and each change updates m_nBarCount
        /// and rebuilds the shapes.
        /// </summary>
        public static readonly DependencyProperty BarCountProperty = DependencyProperty.Register(
            "BarCount",
            typeof(Int32),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(32, OnBarCountChanged, OnCoerceBarCount));
        
        [Category("Common")]
        public Int32 BarCount
        {
            get
            {
                return ((Int32)GetValue(BarCountProperty));
            }
            set
            {
                SetValue(BarCountProperty, value);
            }
        }

        private static object OnCoerceBarCount(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceBarCount((Int32)value) : value;
        }

        private static void OnBarCountChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnBarCountChanged((Int32)EventArg.OldValue, (Int32)EventArg.NewValue);
        }

        protected virtual Int32 OnCoerceBarCount(Int32 value)
        {
            // At least one bar, since the layout divides by the bar count.
            value = Math.Max(value, 1);

            return value;
        }

        protected virtual void OnBarCountChanged(Int32 oldValue, Int32 newValue)
        {
            // m_nBarCount is updated before the rebuild so the callback's index range matches the
            // new shape count.
            m_nBarCount = newValue;
            UpdateBarLayout();
        }
        
        /// <summary>
        /// Pixel gap before each bar and after the last one, 5 by default. Negative values are
        /// coerced to 0. Both the layout and each frame read it.
        /// </summary>
        public static readonly DependencyProperty BarSpacingProperty = DependencyProperty.Register(
            "BarSpacing",
            typeof(Double),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(5.0, OnBarSpacingChanged, OnCoerceBarSpacing));
        
        [Category("Common")]
        public Double BarSpacing
        {
            get
            {
                return ((Double)GetValue(BarSpacingProperty));
            }
            set
            {
                SetValue(BarSpacingProperty, value);
            }
        }

        private static object OnCoerceBarSpacing(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceBarSpacing((Double)value) : value;
        }

        private static void OnBarSpacingChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnBarSpacingChanged((Double)EventArg.OldValue, (Double)EventArg.NewValue);
        }

        protected virtual Double OnCoerceBarSpacing(Double value)
        {
            value = Math.Max(value, 0.0);

            return value;
        }

        protected virtual void OnBarSpacingChanged(Double oldValue, Double newValue)
        {
            UpdateBarLayout();
        }      
        
        /// <summary>
        /// Defaults to 10. Each frame reads it directly in the peak decay formula, so a change
        /// takes effect on the next frame without a rebuild.
        /// </summary>
        public static readonly DependencyProperty PeakFallDelayProperty = DependencyProperty.Register(
            "PeakFallDelay",
            typeof(Int32),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(10, OnPeakFallDelayChanged, OnCoercePeakFallDelay));
        
        [Category("Common")]
        public Int32 PeakFallDelay
        {
            get
            {
                return ((Int32)GetValue(PeakFallDelayProperty));
            }
            set
            {
                SetValue(PeakFallDelayProperty, value);
            }
        }

        private static object OnCoercePeakFallDelay(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoercePeakFallDelay((Int32)value) : value;
        }

        private static void OnPeakFallDelayChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnPeakFallDelayChanged((Int32)EventArg.OldValue, (Int32)EventArg.NewValue);
        }

        protected virtual Int32 OnCoercePeakFallDelay(Int32 value)
        {
            // 0 makes the peak follow the bar at once, because the decay formula becomes (bar + 0
            // * peak) / 1.
            value = Math.Max(value, 0);

            return value;
        }

        protected virtual void OnPeakFallDelayChanged(Int32 oldValue, Int32 newValue)
        {
        }

        /// <summary>
        /// Defaults to false. A change rebuilds the layout, which recomputes both the linear and
        /// the log-scale index tables.
        /// </summary>
        public static readonly DependencyProperty IsFrequencyScaleLinearProperty = DependencyProperty.Register(
            "IsFrequencyScaleLinear",
            typeof(Boolean),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(false, OnIsFrequencyScaleLinearChanged, OnCoerceIsFrequencyScaleLinear));

        [Category("Common")]
        public Boolean IsFrequencyScaleLinear
        {
            get
            {
                return ((Boolean)GetValue(IsFrequencyScaleLinearProperty));
            }
            set
            {
                SetValue(IsFrequencyScaleLinearProperty, value);
            }
        }

        private static object OnCoerceIsFrequencyScaleLinear(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceIsFrequencyScaleLinear((Boolean)value) : value;
        }

        private static void OnIsFrequencyScaleLinearChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnIsFrequencyScaleLinearChanged((Boolean)EventArg.OldValue, (Boolean)EventArg.NewValue);
        }

        protected virtual Boolean OnCoerceIsFrequencyScaleLinear(Boolean value)
        {
            return value;
        }

        protected virtual void OnIsFrequencyScaleLinearChanged(Boolean oldValue, Boolean newValue)
        {
            UpdateBarLayout();
        }
        
        public enum BarHeightScalingStyles
        {
            Decibel, Sqrt, Linear
        }

        public static readonly DependencyProperty BarHeightScalingProperty = DependencyProperty.Register(
            "BarHeightScaling",
            typeof(BarHeightScalingStyles),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(BarHeightScalingStyles.Decibel, OnBarHeightScalingChanged, OnCoerceBarHeightScaling));

        [Category("Common")]
        public BarHeightScalingStyles BarHeightScaling
        {
            get
            { 
                return ((BarHeightScalingStyles)GetValue(BarHeightScalingProperty));
            }
            set
            {
                SetValue(BarHeightScalingProperty, value);
            }
        }

        private static object OnCoerceBarHeightScaling(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceBarHeightScaling((BarHeightScalingStyles)value) : value;
        }

        private static void OnBarHeightScalingChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnBarHeightScalingChanged((BarHeightScalingStyles)EventArg.OldValue, (BarHeightScalingStyles)EventArg.NewValue);
        }

        protected virtual BarHeightScalingStyles OnCoerceBarHeightScaling(BarHeightScalingStyles value)
        {
            return value;
        }

        protected virtual void OnBarHeightScalingChanged(BarHeightScalingStyles oldValue, BarHeightScalingStyles newValue)
        {
        }   
        
        public static readonly DependencyProperty AveragePeaksProperty = DependencyProperty.Register(
            "AveragePeaks",
            typeof(Boolean),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(false, OnAveragePeaksChanged, OnCoerceAveragePeaks));
        
        [Category("Common")]
        public Boolean AveragePeaks
        {
            get
            {
                return ((Boolean)GetValue(AveragePeaksProperty));
            }
            set
            {
                SetValue(AveragePeaksProperty, value);
            }
        }

        private static object OnCoerceAveragePeaks(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceAveragePeaks((Boolean)value) : value;
        }

        private static void OnAveragePeaksChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnAveragePeaksChanged((Boolean)EventArg.OldValue, (Boolean)EventArg.NewValue);
        }

        protected virtual Boolean OnCoerceAveragePeaks(Boolean value)
        {
            return value;
        }

        protected virtual void OnAveragePeaksChanged(Boolean oldValue, Boolean newValue)
        {
        }

        public static readonly DependencyProperty BarStyleProperty = DependencyProperty.Register(
            "BarStyle",
            typeof(Style),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(null, OnBarStyleChanged, OnCoerceBarStyle));
        
        public Style BarStyle
        {
            get
            {
                return ((Style)GetValue(BarStyleProperty));
            }
            set
            {
                SetValue(BarStyleProperty, value);
            }
        }

        private static object OnCoerceBarStyle(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceBarStyle((Style)value) : value;
        }

        private static void OnBarStyleChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnBarStyleChanged((Style)EventArg.OldValue, (Style)EventArg.NewValue);
        }

        protected virtual Style OnCoerceBarStyle(Style value)
        {
            return value;
        }

        protected virtual void OnBarStyleChanged(Style oldValue, Style newValue)
        {
            UpdateBarLayout();
        }
        
        public static readonly DependencyProperty PeakStyleProperty = DependencyProperty.Register(
            "PeakStyle",
            typeof(Style),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(null, OnPeakStyleChanged, OnCoercePeakStyle));

        [Category("Common")]
        public Style PeakStyle
        {
            get
            {
                return ((Style)GetValue(PeakStyleProperty));
            }
            set
            {
                SetValue(PeakStyleProperty, value);
            }
        }

        private static object OnCoercePeakStyle(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoercePeakStyle((Style)value) : value;
        }

        private static void OnPeakStyleChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnPeakStyleChanged((Style)EventArg.OldValue, (Style)EventArg.NewValue);
        }

        protected virtual Style OnCoercePeakStyle(Style value)
        {
            return value;
        }

        protected virtual void OnPeakStyleChanged(Style oldValue, Style newValue)
        {
            UpdateBarLayout();
        }
        
        public static readonly DependencyProperty ReflectionBarStyleProperty = DependencyProperty.Register(
            "ReflectionBarStyle",
            typeof(Style),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(null, OnReflectionBarStyleChanged, OnCoerceReflectionBarStyle));
        
        public Style ReflectionBarStyle
        {
            get
            {
                return ((Style)GetValue(ReflectionBarStyleProperty));
            }
            set
            {
                SetValue(ReflectionBarStyleProperty, value);
            }
        }

        private static object OnCoerceReflectionBarStyle(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceReflectionBarStyle((Style)value) : value;
        }

        private static void OnReflectionBarStyleChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnReflectionBarStyleChanged((Style)EventArg.OldValue, (Style)EventArg.NewValue);
        }

        protected virtual Style OnCoerceReflectionBarStyle(Style value)
        {
            return value;
        }

        protected virtual void OnReflectionBarStyleChanged(Style oldValue, Style newValue)
        {
            UpdateBarLayout();
        }

        public static readonly DependencyProperty ReflectionPeakStyleProperty = DependencyProperty.Register(
            "ReflectionPeakStyle",
            typeof(Style),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(null, OnReflectionPeakStyleChanged, OnCoerceReflectionPeakStyle));
        
        [Category("Common")]
        public Style ReflectionPeakStyle
        {
            get
            {
                return ((Style)GetValue(ReflectionPeakStyleProperty));
            }
            set
            {
                SetValue(ReflectionPeakStyleProperty, value);
            }
        }

        private static object OnCoerceReflectionPeakStyle(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceReflectionPeakStyle((Style)value) : value;
        }

        private static void OnReflectionPeakStyleChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnReflectionPeakStyleChanged((Style)EventArg.OldValue, (Style)EventArg.NewValue);
        }

        protected virtual Style OnCoerceReflectionPeakStyle(Style value)
        {
            return value;
        }

        protected virtual void OnReflectionPeakStyleChanged(Style oldValue, Style newValue)
        {
            UpdateBarLayout();
        }
        
        /// <summary>
        /// Read-only output for bindings. UpdateBarLayout writes the computed bar width here at the
        /// end of each rebuild.
        /// </summary>
        public static readonly DependencyProperty ActualBarWidthProperty = DependencyProperty.Register(
            "ActualBarWidth",
            typeof(Double),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(0.0, OnActualBarWidthChanged, OnCoerceActualBarWidth));
        
        /// <summary>
        /// Outside code can read and bind to it, but only this class and its subclasses can set it.
        /// </summary>
        public Double ActualBarWidth
        {
            get
            {
                return ((Double)GetValue(ActualBarWidthProperty));
            }
            protected set
            {
                SetValue(ActualBarWidthProperty, value);
            }
        }

        private static object OnCoerceActualBarWidth(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceActualBarWidth((Double)value) : value;
        }

        private static void OnActualBarWidthChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnActualBarWidthChanged((Double)EventArg.OldValue, (Double)EventArg.NewValue);
        }

        protected virtual Double OnCoerceActualBarWidth(Double value)
        {
            return value;
        }

        protected virtual void OnActualBarWidthChanged(Double oldValue, Double newValue)
        {
        }

        /// <summary>
        /// Timer interval in milliseconds, 43 by default. It is coerced into the range 10 to 1000.
        /// </summary>
        public static readonly DependencyProperty RefreshIntervalProperty = DependencyProperty.Register(
            "RefreshInterval",
            typeof(Int32),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(43, OnRefreshIntervalChanged, OnCoerceRefreshInterval));
        
        [Category("Common")]
        public Int32 RefreshInterval
        {
            get
            {
                return ((Int32)GetValue(RefreshIntervalProperty));
            }
            set
            {
                SetValue(RefreshIntervalProperty, value);
            }
        }

        private static object OnCoerceRefreshInterval(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceRefreshInterval((Int32)value) : value;
        }

        private static void OnRefreshIntervalChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnRefreshIntervalChanged((Int32)EventArg.OldValue, (Int32)EventArg.NewValue);
        }

        protected virtual Int32 OnCoerceRefreshInterval(Int32 value)
        {
            // The timer interval is clamped to 10..1000 ms.
            value = Math.Min(1000, Math.Max(10, value));

            return value;
        }

        protected virtual void OnRefreshIntervalChanged(Int32 oldValue, Int32 newValue)
        {
            // Applies the coerced value to the timer. The handler does not run for the default, so
            // the constructor sets the matching 43 ms itself.
            m_timerAnimation.Interval = TimeSpan.FromMilliseconds(newValue);
        }

        /// <summary>
        /// Power-of-two sizes from 256 to 16384. OnFFTComplexityChanged casts the value to int and
        /// halves it to get the buffer length.
        /// </summary>
        public enum FFTDataSize
        {
            FFT256 = 256,
            FFT512 = 512,
            FFT1024 = 1024,
            FFT2048 = 2048,
            FFT4096 = 4096,
            FFT8192 = 8192,
            FFT16384 = 16384
        }

        /// <summary>
        /// Defaults to FFT2048. Its handler runs only on a change, so the channel array keeps the
        /// 2048 entries it was created with until the first change.
        /// </summary>
        public static readonly DependencyProperty FFTComplexityProperty = DependencyProperty.Register(
            "FFTComplexity",
            typeof(FFTDataSize),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(FFTDataSize.FFT2048, OnFFTComplexityChanged, OnCoerceFFTComplexity));
        
        [Category("Common")]
        public FFTDataSize FFTComplexity
        {
            get
            {
                return ((FFTDataSize)GetValue(FFTComplexityProperty));
            }
            set
            {
                SetValue(FFTComplexityProperty, value);
            }
        }

        private static object OnCoerceFFTComplexity(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceFFTComplexity((FFTDataSize)value) : value;
        }

        private static void OnFFTComplexityChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnFFTComplexityChanged((FFTDataSize)EventArg.OldValue, (FFTDataSize)EventArg.NewValue);
        }

        protected virtual FFTDataSize OnCoerceFFTComplexity(FFTDataSize value)
        {
            return value;
        }

        protected virtual void OnFFTComplexityChanged(FFTDataSize oldValue, FFTDataSize newValue)
        {
            // The buffer holds half the FFT size, so FFT2048 gives 1024 entries.
            m_arraydChannelData = new double[(int)newValue / 2];
        }
        
        /// <summary>
        /// Defaults to true. The change handler copies the value to m_bIsMirrorStereoChannel for
        /// the callback and rebuilds the layout.
        /// </summary>
        public static readonly DependencyProperty IsMirrorStereoChannelProperty = DependencyProperty.Register(
            "IsMirrorStereoChannel",
            typeof(Boolean),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(true, OnIsMirrorStereoChannelChanged, OnCoerceIsMirrorStereoChannel));
        
        [Category("Common")]
        public Boolean IsMirrorStereoChannel
        {
            get
            {
                return ((Boolean)GetValue(IsMirrorStereoChannelProperty));
            }
            set
            {
                SetValue(IsMirrorStereoChannelProperty, value);
            }
        }

        private static object OnCoerceIsMirrorStereoChannel(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceIsMirrorStereoChannel((Boolean)value) : value;
        }

        private static void OnIsMirrorStereoChannelChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnIsMirrorStereoChannelChanged((Boolean)EventArg.OldValue, (Boolean)EventArg.NewValue);
        }

        protected virtual Boolean OnCoerceIsMirrorStereoChannel(Boolean value)
        {
            return value;
        }

        protected virtual void OnIsMirrorStereoChannelChanged(Boolean oldValue, Boolean newValue)
        {
            m_bIsMirrorStereoChannel = newValue;
            UpdateBarLayout();
        }

        /// <summary>
        /// Defaults to true. A rebuild creates reflection shapes only when it is set, and each
        /// frame checks it before touching them.
        /// </summary>
        public static readonly DependencyProperty IsShowReflectionProperty = DependencyProperty.Register(
            "IsShowReflection",
            typeof(Boolean),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(true, OnIsShowReflectionChanged, OnCoerceIsShowReflection));
        
        [Category("Common")]
        public Boolean IsShowReflection
        {
            get
            {
                return ((Boolean)GetValue(IsShowReflectionProperty));
            }
            set
            {
                SetValue(IsShowReflectionProperty, value);
            }
        }

        private static object OnCoerceIsShowReflection(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceIsShowReflection((Boolean)value) : value;
        }

        private static void OnIsShowReflectionChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnIsShowReflectionChanged((Boolean)EventArg.OldValue, (Boolean)EventArg.NewValue);
        }

        protected virtual Boolean OnCoerceIsShowReflection(Boolean value)
        {
            return value;
        }

        protected virtual void OnIsShowReflectionChanged(Boolean oldValue, Boolean newValue)
        {
            UpdateBarLayout();
        }

        /// <summary>
        /// Defaults to false. A change rebuilds the layout, drawing full-height bars when set.
        /// </summary>
        public static readonly DependencyProperty IsDemoTestViewProperty = DependencyProperty.Register(
            "IsDemoTestView",
            typeof(Boolean),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(false, OnIsDemoTestViewChanged, OnCoerceIsDemoTestView));
        
        [Category("Common")]
        public Boolean IsDemoTestView
        {
            get
            {
                return ((Boolean)GetValue(IsDemoTestViewProperty));
            }
            set
            {
                SetValue(IsDemoTestViewProperty, value);
            }
        }

        private static object OnCoerceIsDemoTestView(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceIsDemoTestView((Boolean)value) : value;
        }

        private static void OnIsDemoTestViewChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnIsDemoTestViewChanged((Boolean)EventArg.OldValue, (Boolean)EventArg.NewValue);
        }

        protected virtual Boolean OnCoerceIsDemoTestView(Boolean value)
        {
            return value;
        }

        protected virtual void OnIsDemoTestViewChanged(Boolean oldValue, Boolean newValue)
        {
            UpdateBarLayout();
        }

        /// <summary>
        /// Defaults to opaque red and is the end colour of each bar's gradient. Brushes are built
        /// in UpdateBarLayout, so each change rebuilds the shapes.
        /// </summary>
        public static readonly DependencyProperty BarColourBottomProperty = DependencyProperty.Register(
            "BarColourBottom",
            typeof(Color),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(Color.FromArgb(0xFF, 0xFF, 0x00, 0x00), OnBarColourBottomChanged, OnCoerceBarColourBottom));
        
        [Category("Common")]
        public Color BarColourBottom
        {
            get
            {
                return ((Color)GetValue(BarColourBottomProperty));
            }
            set
            {
                SetValue(BarColourBottomProperty, value);
            }
        }

        private static object OnCoerceBarColourBottom(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceBarColourBottom((Color)value) : value;
        }

        private static void OnBarColourBottomChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnBarColourBottomChanged((Color)EventArg.OldValue, (Color)EventArg.NewValue);
        }

        protected virtual Color OnCoerceBarColourBottom(Color value)
        {
            return value;
        }

        protected virtual void OnBarColourBottomChanged(Color oldValue, Color newValue)
        {
            UpdateBarLayout();
        }

        /// <summary>
        /// Defaults to opaque 0x48 red and is the start colour of each bar's gradient. The
        /// reflection reuses it with reduced alpha.
        /// </summary>
        public static readonly DependencyProperty BarColourTopProperty = DependencyProperty.Register(
            "BarColourTop",
            typeof(Color),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(Color.FromArgb(0xFF, 0x48, 0x00, 0x00), OnBarColourTopChanged, OnCoerceBarColourTop));
        
        [Category("Common")]
        public Color BarColourTop
        {
            get
            {
                return ((Color)GetValue(BarColourTopProperty));
            }
            set
            {
                SetValue(BarColourTopProperty, value);
            }
        }

        private static object OnCoerceBarColourTop(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceBarColourTop((Color)value) : value;
        }

        private static void OnBarColourTopChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnBarColourTopChanged((Color)EventArg.OldValue, (Color)EventArg.NewValue);
        }

        protected virtual Color OnCoerceBarColourTop(Color value)
        {
            return value;
        }

        protected virtual void OnBarColourTopChanged(Color oldValue, Color newValue)
        {
            UpdateBarLayout();
        }

        /// <summary>
        /// Defaults to white and fills the peak markers. The reflected peaks use it with reduced
        /// alpha.
        /// </summary>
        public static readonly DependencyProperty PeakBarColourProperty = DependencyProperty.Register(
            "PeakBarColour",
            typeof(Color),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(Colors.White, OnPeakBarColourChanged, OnCoercePeakBarColour));
        
        [Category("Common")]
        public Color PeakBarColour
        {
            get
            {
                return ((Color)GetValue(PeakBarColourProperty));
            }
            set
            {
                SetValue(PeakBarColourProperty, value);
            }
        }

        private static object OnCoercePeakBarColour(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoercePeakBarColour((Color)value) : value;
        }

        private static void OnPeakBarColourChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnPeakBarColourChanged((Color)EventArg.OldValue, (Color)EventArg.NewValue);
        }

        protected virtual Color OnCoercePeakBarColour(Color value)
        {
            return value;
        }

        protected virtual void OnPeakBarColourChanged(Color oldValue, Color newValue)
        {
            UpdateBarLayout();
        }

        /// <summary>
        /// Defaults to 50 and scales the alpha of the reflection colours. Its change handler does
        /// not rebuild, so a new value shows at the next layout, for example the next render or
        /// resize.
        /// </summary>
        public static readonly DependencyProperty ReflectionTranslucencyPercentProperty = DependencyProperty.Register(
            "ReflectionTranslucencyPercent",
            typeof(Int32),
            typeof(EQSpectrumAnalyzerCtrl),
            new UIPropertyMetadata(50, OnReflectionTranslucencyPercentChanged, OnCoerceReflectionTranslucencyPercent));
        
        [Category("Common")]
        public Int32 ReflectionTranslucencyPercent
        {
            get
            {
                return (int)GetValue(ReflectionTranslucencyPercentProperty);
            }
            set
            {
                SetValue(ReflectionTranslucencyPercentProperty, value);
            }
        }

        private static object OnCoerceReflectionTranslucencyPercent(DependencyObject Obj, object value)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            return (Control != null) ? Control.OnCoerceReflectionTranslucencyPercent((Int32)value) : value;
        }

        private static void OnReflectionTranslucencyPercentChanged(DependencyObject Obj,
            DependencyPropertyChangedEventArgs EventArg)
        {
            EQSpectrumAnalyzerCtrl Control = Obj as EQSpectrumAnalyzerCtrl;

            if (Control != null)
                Control.OnReflectionTranslucencyPercentChanged((Int32)EventArg.OldValue, (Int32)EventArg.NewValue);
        }

        /// <summary>
        /// Only negative values are coerced here. The upper bound of 100 is applied in
        /// UpdateBarLayout.
        /// </summary>
        protected virtual Int32 OnCoerceReflectionTranslucencyPercent(Int32 value)
        {
            value = Math.Max(value, 0);

            return value;
        }

        protected virtual void OnReflectionTranslucencyPercentChanged(Int32 oldValue, Int32 newValue)
        {
        }

        /// <summary>
        /// A plain CLR property, not a dependency property, so setting it raises no change
        /// notification and rebuilds nothing. The next layout and frame read the new ratio. The
        /// getter turns 0.5 back into 50.
        /// </summary>
        [Category("Common")]
        public uint ReflectionSizePercentage
        {
            get
            {
                return (uint)(m_dReflectionSizeRatio * 100);
            }
            set
            {
                // Stored as a fraction from 0.01 to 1.0. Setting 150 gives 1.0 and setting 0 gives
                // 0.01.
                if (value > 100)
                    value = 100;

                if (value < 1)
                    value = 1;

                m_dReflectionSizeRatio = value / 100.0;
            }
        }

        public override void OnApplyTemplate()
        {
            // The template must supply a Canvas named as in the TemplatePart attribute.
            m_canvasEQSpectrum = GetTemplateChild("TemplatePart_EQSpectrumAnalyzerCtrlCanvas") as Canvas;
            // If the template lacks that part, the cast yields null and subscribing here throws
            // NullReferenceException.
            m_canvasEQSpectrum.SizeChanged += m_canvasEQSpectrum_SizeChanged;

            // Builds the shapes now that a canvas exists to hold them.
            UpdateBarLayout();
        }

        protected override void OnTemplateChanged(ControlTemplate oldTemplate,
            ControlTemplate newTemplate)
        {
            base.OnTemplateChanged(oldTemplate, newTemplate);

            // Detaches from the old canvas before the new template supplies a different one, so
            // the old canvas no longer triggers layout rebuilds.
            if (m_canvasEQSpectrum != null)
                m_canvasEQSpectrum.SizeChanged -= m_canvasEQSpectrum_SizeChanged;
        }

        /// <summary>
        /// Makes WPF look up the default style, and with it the template, by this control's type.
        /// </summary>
        static EQSpectrumAnalyzerCtrl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(EQSpectrumAnalyzerCtrl),
                new FrameworkPropertyMetadata(typeof(EQSpectrumAnalyzerCtrl)));
        }

        /// <summary>
        /// The timer is created here but not started. StartStopPlaying starts it.
        /// </summary>
        public EQSpectrumAnalyzerCtrl()
        {
            // At ApplicationIdle priority, ticks run only when the dispatcher has no
            // higher-priority work. Actual frame spacing can therefore exceed the interval.
            m_timerAnimation = new DispatcherTimer(DispatcherPriority.ApplicationIdle);
            // 43 ms matches the RefreshInterval default.
            m_timerAnimation.Interval = new TimeSpan(0, 0, 0, 0, 43);
            m_timerAnimation.Tick += m_timerAnimation_Tick;

            // Captures the dependency property defaults. The change handlers keep these fields
            // current, and the callback reads them instead of the properties.
            m_bIsMirrorStereoChannel = IsMirrorStereoChannel;
            // Without these, the callback would see false and 0 until the first property change,
            // because change handlers do not run for defaults.
            m_nBarCount = BarCount;
        }

        protected override void OnRender(DrawingContext dc)
        {
            base.OnRender(dc);

            // Every render rebuilds all shapes before drawing the current data.
            UpdateBarLayout();
            UpdateSpectrum();
        }

        /// <summary>
        /// Rebuilds and redraws at once, so a new size shows even when the timer is stopped.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);

            UpdateBarLayout();
            UpdateSpectrum();
        }

        /// <summary>
        /// Each tick redraws from the latest channel data and peaks. The drawing code stops the
        /// timer once the display has settled.
        /// </summary>
        private void m_timerAnimation_Tick(object sender, EventArgs EventArg)
        {
            UpdateSpectrum();
        }

        /// <summary>
        /// Rebuilds the shapes for the new canvas size. The shapes move to their data positions at
        /// the next UpdateSpectrum.
        /// </summary>
        private void m_canvasEQSpectrum_SizeChanged(object sender, SizeChangedEventArgs EventArg)
        {
            UpdateBarLayout();
        }

        /// <summary>
        /// Runs on whatever thread the native library calls back on. It copies exactly 16 Int32
        /// values from the native buffer before using them. It reads m_nBarCount and
        /// m_bIsMirrorStereoChannel, which the change handlers keep in step with the properties.
        /// Bars beyond the 16 values get no data.
        /// </summary>
        private void SpectrumCallback(IntPtr pnData)
        {
            // A fixed count of 16 values is copied. The native buffer must hold at least that many
            // Int32 values.
            Int32[] spectrumData = new Int32[16];
            Marshal.Copy(pnData, spectrumData, 0, spectrumData.Length);

            // Mirror mode fills outward from the centre so both halves show the same bands. With
            // 32 bars, source value 0 goes to indices 16 and 15, value 1 to 17 and 14, and so on
            // until value 15 goes to 31 and 0.
            if (m_bIsMirrorStereoChannel)
            {
                int nChangeSpectrumIndexEnd;
                int nChangeSpectrumIndexStart;

                int source = 0;
                // With an odd count such as 5 bars, value 0 goes to 2 and 1 and value 1 to 3 and
                // 0. The loop then ends because the lower index would be -1, so index 4 keeps its
                // previous value.
                nChangeSpectrumIndexStart = m_nBarCount / 2;
                nChangeSpectrumIndexEnd = nChangeSpectrumIndexStart - 1;

                // The loop ends at whichever limit comes first: the upper index reaches the bar
                // count, the lower index drops below 0, or all 16 values are used.
                while (nChangeSpectrumIndexStart < m_nBarCount && nChangeSpectrumIndexEnd >= 0 && source < spectrumData.Length)
                {
                    m_arraydChannelData[nChangeSpectrumIndexStart] = spectrumData[source];
                    m_arraydChannelData[nChangeSpectrumIndexEnd] = spectrumData[source];

                    source++;
                    nChangeSpectrumIndexStart++;
                    nChangeSpectrumIndexEnd--;
                }
            }
            else
            {
                // Without mirroring, bar i takes native value i directly.
                for (int i = 0; i < m_nBarCount && i < spectrumData.Length; i++)
                    m_arraydChannelData[i] = spectrumData[i];
            }
        }

        private void UpdateSpectrum()
        {
            // Layout and drawing are skipped until the canvas is more than 1 pixel in each
            // direction.
            if (m_canvasEQSpectrum != null && m_canvasEQSpectrum.RenderSize.Width > 1)
            {
                if (m_canvasEQSpectrum.RenderSize.Height > 1)
                    UpdateSpectrumShapes();
            }
        }

        /// <summary>
        /// Computes each bar's pixel height from its channel value, decays the peaks, and rewrites
        /// the margins and heights of the shapes built by UpdateBarLayout. It indexes the shape
        /// lists and the peak array up to BarCount, so the last layout must have been built with
        /// the same count. It also decides whether the timer can stop.
        /// </summary>
        private void UpdateSpectrumShapes()
        {
            bool bIsAllZeros = true;
            int i = 0;

            // All vertical positions are measured from the canvas top, so a bar's top margin is
            // the height minus everything stacked below its top edge.
            double dHeight = m_canvasEQSpectrum.RenderSize.Height;

            double dBarHoriPosition;

            double dBarVertPosition = 0;
            double dPeakVertPosition = 0;

            // The peak marker is half a bar wide, but never less than 1 pixel tall.
            double dPeakShapeHeight = Math.Max(m_dBarWidth / 2.0, 1.0);
            double dMaxBarHeight = dHeight - dPeakShapeHeight;

            double dReflectionHeight = 0.0;

            if (IsShowReflection)
                dReflectionHeight = dHeight * m_dReflectionSizeRatio;
            else
                dReflectionHeight = 0.0;

            // The usable bar height leaves room for the peak marker and the reflection. With
            // height 300, reflection 0.5 and a peak of 5, this gives 300 - 5 - 150 = 145.
            dMaxBarHeight = dHeight - dPeakShapeHeight - dReflectionHeight;

            // These pinned values reach the screen only while m_bIsPlaying is true, because the
            // loop below draws zero-height bars otherwise.
            if (IsDemoTestView)
            {
                // Demo view pins the first and last bars to the maximum value so the full height
                // range is visible.
                m_arraydChannelData[0] = k_nDataMaxValue;
                // m_nBarCount is at least 1 through BarCount coercion, so this index is never
                // negative.
                m_arraydChannelData[m_nBarCount - 1] = k_nDataMaxValue;
            }

            // Runs over BarCount, which matches the number of shapes the last rebuild created.
            for (i = 0; i < BarCount; i++)
            {                
                // When not playing, every bar is forced to zero while its peak keeps decaying.
                // This lets the display settle before the timer stops.
                if (m_bIsPlaying == false)
                {
                    dBarVertPosition = 0;
                }
                else
                {
                    // Channel values run from 0 to k_nDataMaxValue (64) for the full usable
                    // height. With value 32 and dMaxBarHeight 200, the bar is 100 high.
                    // Out-of-range results are clamped just below.
                    dBarVertPosition = (m_arraydChannelData[i] * dMaxBarHeight) / k_nDataMaxValue;
                }

                // For example, value 80 with a usable height of 200 gives 250, which is cut to
                // 200. A negative native value gives 0.
                if (dBarVertPosition > dMaxBarHeight)
                {
                    dBarVertPosition = dMaxBarHeight;
                }
                else if (dBarVertPosition < 0)
                {
                    dBarVertPosition = 0;
                }

                // With PeakFallDelay 10, a stored peak of 110 and a bar of 0, the next peak is (0
                // + 10 * 110) / 11 = 100. Each frame keeps 10/11 of the gap between peak and bar.
                dPeakVertPosition = dBarVertPosition;
                // A rising bar pushes its peak up immediately. Only the fall is smoothed.
                if (m_arraydChannelPeakData[i] < dPeakVertPosition)
                    m_arraydChannelPeakData[i] = dPeakVertPosition;
                else
                    m_arraydChannelPeakData[i] = (dPeakVertPosition + PeakFallDelay * m_arraydChannelPeakData[i]) / (float)(PeakFallDelay + 1);

                // Each bar starts after a leading gap and the widths and gaps of the bars before
                // it, plus 1. With spacing 5, width 10 and i = 2, that is 5 + 20 + 10 + 1 = 36.
                // UpdateBarLayout uses the same formula, so the two must stay in step.
                dBarHoriPosition = BarSpacing + m_dBarWidth * i + BarSpacing * i + 1;

                // The top margin puts the bar's lower edge 1 pixel above the reflection area. With
                // height 300, reflection 150 and bar 100, the top is 49 and the bar spans 49 to
                // 149.
                m_listshapeBar[i].Margin = new Thickness(dBarHoriPosition, dHeight - 1 - dBarVertPosition - dReflectionHeight, 0.0, dReflectionHeight);
                m_listshapeBar[i].Height = dBarVertPosition;

                // The marker rests on top of the peak height. With a peak of 100, marker 5, height
                // 300 and reflection 150, its top is 300 - 1 - 100 - 5 - 150 = 144.
                m_listshapePeak[i].Margin = new Thickness(dBarHoriPosition, dHeight - 1 - m_arraydChannelPeakData[i] - dPeakShapeHeight - dReflectionHeight, 0.0, 0.0);
                m_listshapePeak[i].Height = dPeakShapeHeight;

                if (IsShowReflection)
                {
                    // The reflected bar starts 3 pixels below the reflection boundary and is the
                    // bar height scaled by the ratio. A bar of 100 at ratio 0.5 gives a reflection
                    // 50 high starting at 153.
                    m_listshapeReflectionBar[i].Margin = new Thickness(dBarHoriPosition, dHeight - dReflectionHeight + 3, 0.0, dReflectionHeight - dBarVertPosition * 0.1);
                    m_listshapeReflectionBar[i].Height = dBarVertPosition * m_dReflectionSizeRatio;

                    // The reflected peak sits below the reflected bar, at the peak height scaled
                    // by the ratio. With height 300, reflection 150, ratio 0.5 and peak 100, the
                    // top is 300 - (150 - 50) + 3 = 203.
                    m_listshapeReflectionPeak[i].Margin = new Thickness(dBarHoriPosition, dHeight - (dReflectionHeight - m_arraydChannelPeakData[i] * m_dReflectionSizeRatio) + 3, 0.0, 0.0);
                    m_listshapeReflectionPeak[i].Height = dPeakShapeHeight * m_dReflectionSizeRatio;
                }

                // A peak above 0.05 counts as still visible and keeps the timer running.
                if (m_arraydChannelPeakData[i] > 0.05)
                {
                    bIsAllZeros = false;
                }

                dBarVertPosition = 0;
            }

            // The timer stops only after playback has ended and every peak has decayed. Otherwise
            // ticks would keep redrawing a blank display.
            if (bIsAllZeros == true && m_bIsPlaying == false)
            {
                // A later StartStopPlaying(true) starts the timer again.
                m_timerAnimation.Stop();
            }
        }

        /// <summary>
        /// Rebuilds the whole visual layout: bar width, frequency-per-pixel, the linear and log bar
        /// edge tables, and the zeroed peak and height arrays. It then replaces every Rectangle on
        /// the canvas with new ones carrying freshly built brushes. It does nothing until the
        /// template canvas exists. Each call resets the peaks, and OnRender calls it too.
        /// </summary>
        private void UpdateBarLayout()
        {
            if (m_canvasEQSpectrum != null)
            {
                // Bar width is the canvas width left after BarCount + 1 gaps, split evenly among
                // the bars, with a minimum of 1. Width 400, spacing 5 and 32 bars give (400 -
                // 165)/32 ≈ 7.34.
                m_dBarWidth = Math.Max(
                    (m_canvasEQSpectrum.RenderSize.Width - BarSpacing * (BarCount + 1)) / BarCount, 1.0);

                // Frequency indices per pixel, never less than 1.
                m_dBandWidth = Math.Max((m_nMaxFreqIndex - m_nMinFreqIndex) / m_canvasEQSpectrum.RenderSize.Width, 1.0);

                int nBarCount;
                if (m_dBarWidth >= 1.0)
                {
                    nBarCount = BarCount;
                }
                else
                {
                    nBarCount = Math.Max(
                        (int)((m_canvasEQSpectrum.RenderSize.Width - BarSpacing) / (m_dBarWidth + BarSpacing)), 1);
                }
                // The peak array is replaced, so every rebuild drops all peaks to zero.
                m_arraydChannelPeakData = new double[nBarCount];

                // This range is split among the bars for both edge tables.
                int nFreqBandWidth = m_nMaxFreqIndex - m_nMinFreqIndex;
                // Linear-scale bars each cover an equal rounded slice of the index range. A range
                // of 2047 over 32 bars gives 64 indices per bar.
                int nFreqBarWidth = (int)Math.Round((double)nFreqBandWidth / nBarCount, 0);

                List<int> listTempIndex = new List<int>();
                List<int> listTempLogScaleIndex = new List<int>();
                
                // The log of a number in its own base is 1, so this is always 1.0.
                double baseLog = Math.Log(nBarCount, nBarCount);

                int nIndexLogScale;
                // Read once here and used for the alpha of all three reflection colours.
                int nReflectionPercent = ReflectionTranslucencyPercent;
                // The translucency percent is clamped to 0..100 before it scales alpha.
                if (nReflectionPercent > 100)
                    nReflectionPercent = 100;

                else if (nReflectionPercent < 0)
                    nReflectionPercent = 0;

                // Starts at 1 and stops before nBarCount, giving nBarCount - 1 inner edges. The
                // final edge is appended after the loop, so each table has one entry per bar.
                for (int i = 1; i < nBarCount; i++)
                {
                    // With minimum 0 and 64 indices per bar, i = 31 gives 1984, and the appended
                    // 2047 makes the last bar cover 1984 to 2047.
                    listTempIndex.Add(m_nMinFreqIndex + i * nFreqBarWidth);
                 
                    // Log-scale bar edges grow as i increases. With 4 bars and a range of 2047, i
                    // = 1 gives (1 - log5(4)) * 2047 ≈ 284 above the minimum index.
                    nIndexLogScale = (int)(((baseLog - Math.Log(nBarCount + 1 - i, nBarCount + 1)) * nFreqBandWidth)) +
                        m_nMinFreqIndex;

                    // For 4 bars, i = 3 gives (1 - log5(2)) * 2047 ≈ 1165, so the edges spread
                    // further apart toward the upper end.
                    listTempLogScaleIndex.Add(nIndexLogScale);
                }

                // The last edge in both tables is always the maximum index, whatever the rounding
                // gave.
                listTempIndex.Add(m_nMaxFreqIndex);
                listTempLogScaleIndex.Add(m_nMaxFreqIndex);

                m_arraynMaxBarIndex = listTempIndex.ToArray();
                m_arraynMaxBarLogScaleIndex = listTempLogScaleIndex.ToArray();

                m_arraydBarHeights = new double[nBarCount];
                m_arraydPeakHeights = new double[nBarCount];

                // All shapes are discarded and rebuilt. The four lists and the canvas children
                // must be cleared together so that index i refers to the same bar in each list.
                m_canvasEQSpectrum.Children.Clear();                
                m_listshapeBar.Clear();
                m_listshapePeak.Clear();
                m_listshapeReflectionBar.Clear();
                m_listshapeReflectionPeak.Clear();

                double dHeight = m_canvasEQSpectrum.RenderSize.Height;
                // The same marker height as the per-frame code, so new shapes begin at the size
                // the next frame keeps.
                double dPeakShapeHeight = Math.Max(m_dBarWidth / 2.0, 1.0);

                double dBarHoriPosition;
                double dReflectionHeight;

                if (IsShowReflection)
                    dReflectionHeight = dHeight * m_dReflectionSizeRatio;
                else
                    dReflectionHeight = 0;

                double dBarVertPosition;
                // Demo view draws full-height bars when the layout is built; otherwise bars start
                // at zero.
                if (IsDemoTestView)
                    dBarVertPosition = dHeight - dReflectionHeight;
                else
                    dBarVertPosition = 0;

                // Each bar gets a bar and a peak. Reflection shapes are added only when
                // IsShowReflection is set, which keeps the reflection lists either empty or the
                // same length as the others.
                for (int i = 0; i < nBarCount; i++)
                {
                    // The same x formula as UpdateSpectrumShapes, so a rebuild followed by a frame
                    // does not shift bars sideways.
                    dBarHoriPosition = BarSpacing + m_dBarWidth * i + BarSpacing * i + 1;

                    Rectangle shapeBar = new Rectangle();
                    // The bar's lower edge sits on the reflection boundary. In demo view the bar
                    // fills everything above it.
                    shapeBar.Margin = new Thickness(dBarHoriPosition, dHeight - dReflectionHeight - dBarVertPosition, 0.0, 0.0);
                    shapeBar.Width = m_dBarWidth;
                    shapeBar.Height = dBarVertPosition;
                    // The third argument is the gradient angle in degrees. k_dDBScale is 0 - (-90)
                    // = 90, which gives a vertical gradient from BarColourTop to BarColourBottom.
                    shapeBar.Fill = new LinearGradientBrush(BarColourTop, BarColourBottom, k_dDBScale);
                    m_listshapeBar.Add(shapeBar);

                    Rectangle shapePeak = new Rectangle();
                    // The peak marker starts directly above the bar's initial top.
                    shapePeak.Margin = new Thickness(dBarHoriPosition, dHeight - dReflectionHeight - dBarVertPosition - dPeakShapeHeight, 0.0, 0.0);
                    shapePeak.Width = m_dBarWidth;
                    shapePeak.Height = dPeakShapeHeight;
                    shapePeak.Fill = new SolidColorBrush(PeakBarColour);
                    m_listshapePeak.Add(shapePeak);
                    
                    if (IsShowReflection)
                    {
                        Rectangle shapeReflectionBar = new Rectangle();
                        // The reflection starts 3 pixels below the boundary, as in the per-frame
                        // code.
                        shapeReflectionBar.Margin = new Thickness(dBarHoriPosition, dHeight - dReflectionHeight + 3, 0.0, 0.0);
                        shapeReflectionBar.Width = m_dBarWidth;
                        shapeReflectionBar.Height = dBarVertPosition * m_dReflectionSizeRatio;

                        Color topColour = BarColourTop;
                        // The reflection keeps the bar colour but scales its alpha by the percent.
                        // Alpha 255 at 50 % becomes 127.
                        topColour.A = (byte)((topColour.A * nReflectionPercent) / 100);
                     
                        Color bottomColour = BarColourBottom;
                        bottomColour.A = (byte)((bottomColour.A * nReflectionPercent) / 100);

                        shapeReflectionBar.Fill = new LinearGradientBrush(topColour, bottomColour, k_dDBScale);
                        m_listshapeReflectionBar.Add(shapeReflectionBar);

                        Rectangle shapeReflectionPeak = new Rectangle();
                        // Placed below the reflected bar by the reflected bar's height.
                        shapeReflectionPeak.Margin = new Thickness(dBarHoriPosition, dHeight - dReflectionHeight + 3 + dBarVertPosition * m_dReflectionSizeRatio, 0.0, 0.0);
                        shapeReflectionPeak.Width = m_dBarWidth;
                        shapeReflectionPeak.Height = dPeakShapeHeight * m_dReflectionSizeRatio;

                        Color peakColour = PeakBarColour;
                        peakColour.A = (byte)((peakColour.A * nReflectionPercent) / 100);

                        shapeReflectionPeak.Fill = new SolidColorBrush(peakColour);
                        m_listshapeReflectionPeak.Add(shapeReflectionPeak);
                    }
                }

                // Children are added in groups, so peaks draw over bars and reflections draw over
                // both.
                foreach (Shape shape in m_listshapeBar)
                    m_canvasEQSpectrum.Children.Add(shape);

                foreach (Shape shape in m_listshapePeak)
                    m_canvasEQSpectrum.Children.Add(shape);

                foreach (Shape shape in m_listshapeReflectionBar)
                    m_canvasEQSpectrum.Children.Add(shape);

                foreach (Shape shape in m_listshapeReflectionPeak)
                    m_canvasEQSpectrum.Children.Add(shape);

                // Publishes the computed width through the read-only-from-outside dependency
                // property.
                ActualBarWidth = m_dBarWidth;
            }
        }

        /// <summary>
        /// Starts or stops the native session and the redraw timer. It returns true only when a
        /// start receives a non-zero handle or a stop's AudioFreqEnd returns non-zero. A disabled
        /// control, a request for the current state, or a native failure returns false. Calling it
        /// twice with the same value does nothing the second time.
        /// </summary>
        public Boolean StartStopPlaying(bool bIsPlaying)
        {
            if (ControlEnabled == false)
                return false;

            if (bIsPlaying != m_bIsPlaying)
            {
                // The flag is set before the native call so frames drawn after the start treat the
                // control as playing.
                m_bIsPlaying = bIsPlaying;
               
                if (bIsPlaying)
                {
                    // The delegate is kept in a field so the garbage collector cannot reclaim it
                    // while native code still holds the function pointer.
                    m_fSpectrumCallbackProc = SpectrumCallback;
                    m_hAudioFreqDLLHandle = AudioFreqStart(m_fSpectrumCallbackProc);

                    // A non-zero handle means the native side started. The timer is started on
                    // both branches; without playback it lets the peaks fall and then stops.
                    if (m_hAudioFreqDLLHandle.ToUInt32() != 0)
                    {
                        // Draws one frame at once rather than waiting for the first tick.
                        m_timerAnimation.Start();
                        UpdateSpectrum();

                        return true;
                    }
                    else
                    {
                        // When the native start fails, m_bIsPlaying is cleared so a later call
                        // can try again, and the method returns false.
                        m_bIsPlaying = false;
                        // The timer still runs so a stale display can decay and clear.
                        m_timerAnimation.Start();
                    }                  
                }
                else
                {
                    // m_bIsPlaying is already false here, so the next ticks draw zero-height bars.
                    // The timer stops itself once every peak has fallen below 0.05.
                    if (m_hAudioFreqDLLHandle.ToUInt32() != 0)
                    {
                        // Returns true only when the native end call reports non-zero.
                        if (AudioFreqEnd(m_hAudioFreqDLLHandle) != 0)
                            return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Restarts the native session by stopping and then starting, and acts only while playing.
        /// Return values are ignored. If the restart fails, m_bIsPlaying ends up false and the
        /// display decays to empty.
        /// </summary>
        public void ResetEQ()
        {
            if (m_bIsPlaying)
            {
                StartStopPlaying(false);
                // The stop call cleared m_bIsPlaying, so this call differs from the current state
                // and goes ahead.
                StartStopPlaying(true);
            }
        }

        public void SetFrequencyIndex(int nMinFreqIndex, int nMaxFreqIndex)
        {
            // The maximum index is raised by one and both indices are capped at 2047, one below
            // the default buffer length of 2048. These fields feed the index tables the next time
            // UpdateBarLayout runs.
            m_nMaxFreqIndex = Math.Min(nMaxFreqIndex + 1, 2047);
            // For example, (20, 3000) stores 20 and 2047, and (10, 99) stores 10 and 100. The
            // order of the two values is not checked.
            m_nMinFreqIndex = Math.Min(nMinFreqIndex, 2047);
        }
    }

}
