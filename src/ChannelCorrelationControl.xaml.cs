/*
 * Holds one channel's view settings entirely in dependency properties, so the control's XAML and a
 * hosting view can bind to them. The numeric and toggle values (opacity, gray range, gamma,
 * expanded, visibility, additive) bind two-way by default and push an update on every change, so a
 * change from either side reaches the other binding end at once. The colors, title, selection and
 * enabled flags bind one-way by default. The commands come from whoever sets or binds them. The
 * class runs no logic beyond InitializeComponent.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for ChannelCorrelationControl.xaml
    /// </summary>
    public partial class ChannelCorrelationControl : UserControl
    {
        #region Dependency Properties

        /// <summary>
        /// Opacity defaults to 1.0. No coercion or validation callback is registered, so any double
        /// is stored as given, including values outside 0 to 1.
        /// </summary>
        public static readonly DependencyProperty ChannelOpacityProperty =
            DependencyProperty.Register("ChannelOpacity", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(1.0)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public double ChannelOpacity
        {
            get { return (double)GetValue(ChannelOpacityProperty); }
            set { SetValue(ChannelOpacityProperty, value); }
        }

        /// <summary>
        /// GrayMin and GrayMax form a range with defaults 1.0 and 65535.0. Nothing here keeps
        /// GrayMin below GrayMax, so an inverted pair such as 500 and 100 is stored unchanged.
        /// </summary>
        public static readonly DependencyProperty GrayMinProperty =
            DependencyProperty.Register("GrayMin", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(1.0)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public double GrayMin
        {
            get { return (double)this.GetValue(GrayMinProperty); }
            set { this.SetValue(GrayMinProperty, value); }
        }


        /// <summary>
        /// Two-way with a PropertyChanged trigger, so the binding source receives every
        /// intermediate value set here, not only the last one.
        /// </summary>
        public static readonly DependencyProperty GrayMaxProperty =
            DependencyProperty.Register("GrayMax", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(65535.0)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public double GrayMax
        {
            get { return (double)this.GetValue(GrayMaxProperty); }
            set { this.SetValue(GrayMaxProperty, value); }
        }

        /// <summary>
        /// These are System.Windows.Media colors, white background and black text by default. They
        /// bind one-way unless a binding asks for TwoWay.
        /// </summary>
        public static readonly DependencyProperty TitleBackgroundColorProperty =
            DependencyProperty.Register("TitleBackgroundColor", typeof(Color), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(Colors.White));
        public Color TitleBackgroundColor
        {
            get { return (Color)this.GetValue(TitleBackgroundColorProperty); }
            set { this.SetValue(TitleBackgroundColorProperty, value); }
        }

        public static readonly DependencyProperty TitleTextColorProperty =
            DependencyProperty.Register("TitleTextColor", typeof(Color), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(Colors.Black));
        public Color TitleTextColor
        {
            get { return (Color)this.GetValue(TitleTextColorProperty); }
            set { this.SetValue(TitleTextColorProperty, value); }
        }

        /// <summary>
        /// Defaults to white, the same as TitleBackgroundColor, and binds one-way by default.
        /// </summary>
        public static readonly DependencyProperty ChannelCorrelationColorProperty =
            DependencyProperty.Register("ChannelCorrelationColor", typeof(Color), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(Colors.White));
        public Color ChannelCorrelationColor
        {
            get { return (Color)this.GetValue(ChannelCorrelationColorProperty); }
            set { this.SetValue(ChannelCorrelationColorProperty, value); }
        }

        /// <summary>
        /// Registered under the name "SelectChannelColorCommand", which is the name bindings and
        /// XAML resolve. The static field name is only the C# handle. The value stays null until a
        /// host sets or binds it.
        /// </summary>
        public static readonly DependencyProperty SelectChannelColorCommandProppery =
            DependencyProperty.Register("SelectChannelColorCommand", typeof(ICommand), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(null));
        public ICommand SelectChannelColorCommand
        {
            get { return (ICommand)this.GetValue(SelectChannelColorCommandProppery); }
            set { this.SetValue(SelectChannelColorCommandProppery, value); }
        }

        public static readonly DependencyProperty TitleProperty =
            DependencyProperty.Register("Title", typeof(string), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(String.Empty));
        public string Title
        {
            get { return (string)this.GetValue(TitleProperty); }
            set { this.SetValue(TitleProperty, value); }
        }

        /// <summary>
        /// Defaults to true, so the control starts expanded. Binding two-way writes each expand or
        /// collapse back to the source immediately.
        /// </summary>
        public static readonly DependencyProperty IsExpandedProperty =
            DependencyProperty.Register("IsExpanded", typeof(bool), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(true)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public bool IsExpanded
        {
            get { return (bool)this.GetValue(IsExpandedProperty); }
            set { this.SetValue(IsExpandedProperty, value); }
        }

        /// <summary>
        /// Defaults to true and binds two-way, so a visibility toggle made on the control updates
        /// the bound source at once.
        /// </summary>
        public static readonly DependencyProperty ChannelIsVisibleProperty =
            DependencyProperty.Register("ChannelIsVisible", typeof(bool), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(true)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public bool ChannelIsVisible
        {
            get { return (bool)this.GetValue(ChannelIsVisibleProperty); }
            set { this.SetValue(ChannelIsVisibleProperty, value); }
        }

        /// <summary>
        /// Unlike its neighbours, this property sets BindsTwoWayByDefault to false, so a plain
        /// binding flows only from source to control. The trigger setting matters only if a binding
        /// explicitly requests TwoWay or OneWayToSource.
        /// </summary>
        public static readonly DependencyProperty IsAdditiveIsVisibleProperty =
            DependencyProperty.Register("IsAdditiveIsVisible", typeof(bool), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(false)
                {
                    BindsTwoWayByDefault = false,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public bool IsAdditiveIsVisible
        {
            get { return (bool)this.GetValue(IsAdditiveIsVisibleProperty); }
            set { this.SetValue(IsAdditiveIsVisibleProperty, value); }
        }

        /// <summary>
        /// Defaults to off and binds two-way. Nothing here ties it to IsAdditiveIsVisible, so
        /// IsAdditive can hold true while IsAdditiveIsVisible is false.
        /// </summary>
        public static readonly DependencyProperty IsAdditiveProperty =
            DependencyProperty.Register("IsAdditive", typeof(bool), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata(false)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public bool IsAdditive
        {
            get { return (bool)this.GetValue(IsAdditiveProperty); }
            set { this.SetValue(IsAdditiveProperty, value); }
        }

        /// <summary>
        /// Both commands default to null and bind one-way, so they stay empty until a setter or
        /// binding supplies them.
        /// </summary>
        public static readonly DependencyProperty AutoRangeCommandProperty =
            DependencyProperty.Register("AutoRangeCommand", typeof(ICommand), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(null));
        public ICommand AutoRangeCommand
        {
            get { return (ICommand)this.GetValue(AutoRangeCommandProperty); }
            set { this.SetValue(AutoRangeCommandProperty, value); }
        }

        public static readonly DependencyProperty AddColorCommandProperty =
            DependencyProperty.Register("AddColorCommand", typeof(ICommand), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(null));
        public ICommand AddColorCommand
        {
            get { return (ICommand)this.GetValue(AddColorCommandProperty); }
            set { this.SetValue(AddColorCommandProperty, value); }
        }

        /// <summary>
        /// Sets DefaultValue through an object initializer instead of the constructor argument. The
        /// result is the same 1.0 default that DefaultGamma uses.
        /// </summary>
        public static readonly DependencyProperty GammaProperty =
            DependencyProperty.Register("Gamma", typeof(double), typeof(ChannelCorrelationControl),
                new FrameworkPropertyMetadata()
                {
                    DefaultValue = 1.0,
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
                });
        public double Gamma
        {
            get { return (double)GetValue(GammaProperty); }
            set { SetValue(GammaProperty, value); }
        }

        /// <summary>
        /// A separate one-way value, also 1.0 by default. This class never copies it into Gamma, so
        /// the two can differ.
        /// </summary>
        public static readonly DependencyProperty DefaultGammaProperty =
            DependencyProperty.Register("DefaultGamma", typeof(double), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(1.0));
        public double DefaultGamma
        {
            get { return (double)GetValue(DefaultGammaProperty); }
            set { SetValue(DefaultGammaProperty, value); }
        }

        /// <summary>
        /// Selection and both enabled flags default to false and bind one-way, so they stay false
        /// until a host sets or binds them.
        /// </summary>
        public static readonly DependencyProperty IsSelectedProperty =
            DependencyProperty.Register("IsSelected", typeof(bool), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(false));
        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public static readonly DependencyProperty AddColorButtonEnabledProperty =
            DependencyProperty.Register("AddColorButtonEnabled", typeof(bool), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(false));
        public bool AddColorButtonEnabled
        {
            get { return (bool)GetValue(AddColorButtonEnabledProperty); }
            set { SetValue(AddColorButtonEnabledProperty, value); }
        }

        public static readonly DependencyProperty ChooseChannelColorEnabledProperty =
            DependencyProperty.Register("ChooseChannelColorEnabled", typeof(bool), typeof(ChannelCorrelationControl),
                new UIPropertyMetadata(false));
        public bool ChooseChannelColorEnabled
        {
            get { return (bool)GetValue(ChooseChannelColorEnabledProperty); }
            set { SetValue(ChooseChannelColorEnabledProperty, value); }
        }
        #endregion
        /// <summary>
        /// InitializeComponent loads the XAML, and named elements are null until it runs. The
        /// property defaults above already apply, because they come from registration.
        /// </summary>
        public ChannelCorrelationControl()
        {
            this.InitializeComponent();
        }
    }
}
