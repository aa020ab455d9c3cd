/*
 * Draws a two-slider control over a histogram and keeps a set of derived layout values in step
 * with its public range properties. Public dependency properties hold the histogram, the range,
 * the slider values, the gradient and segment bounds, and the colors, and OnPropertyChanged sends
 * each change to the update methods that depend on it. UpdateHistogramPoints turns the histogram
 * into one closed point list that is given to both histogram shapes. UpdateOrientation switches
 * margins, alignment and sizing, then redraws the thumbs, offsets and histogram, and UpdateThumbs
 * builds the thumb outlines from the control's cross size. The offsets and segment grid lengths
 * are fractions of the Minimum to Maximum span. Thumb shapes depend on applied templates and
 * measured sizes, so the orientation work runs again once the control has loaded.
 */
using System;
using System.ComponentModel;
using System.Diagnostics.Contracts;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Timers;

using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for HistorgramDualSlider.xaml
    /// </summary>
    public partial class HistorgramDualSlider : UserControl
    {
        /// <summary>
        /// InitializeComponent must run before anything touches the named sliders, grid or
        /// histogram shapes. ValueMinColor is then set as a local value equal to its registered
        /// default, and Loaded is hooked so the histogram outline is rebuilt once the control is in
        /// the tree.
        /// </summary>
        public HistorgramDualSlider()
        {
            InitializeComponent();

            ValueMinColor = Colors.Black;

            Loaded += DualSlider_Loaded;
        }
        

        private void DualSlider_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateHistogramPoints();
        }

        #region Public Properties
        /// <summary>
        /// Null by default; while it is null, UpdateHistogramPoints gives both histogram shapes an
        /// empty point list. Changing it, or ParametricHistogram, rebuilds the points in
        /// OnPropertyChanged.
        /// </summary>
        public static readonly DependencyProperty HistogramProperty = DependencyProperty.Register(
            "Histogram", typeof(Histogram), typeof(HistorgramDualSlider), new FrameworkPropertyMetadata
            {
                DefaultValue = null
            });

        public Histogram Histogram
        {
            get
            {
                return (Histogram)GetValue(HistogramProperty);
            }
            set
            {
                SetValue(HistogramProperty, value);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// When true, each bin value is raised to the power 0.2 before drawing, which lifts small
        /// bins: 0.03125 becomes 0.5, while 0 and 1 stay unchanged.
        /// </summary>
        public static readonly DependencyProperty ParametricHistogramProperty =
            DependencyProperty.Register("ParametricHistogram", typeof(bool), typeof(HistorgramDualSlider),
                new FrameworkPropertyMetadata
                {
                    DefaultValue = false
                }
            );

        public bool ParametricHistogram
        {
            get
            {
                return (bool)GetValue(ParametricHistogramProperty);
            }
            set
            {
                SetValue(ParametricHistogramProperty, value);
            }
        }
        #endregion

        #region Public Properties

        public static readonly DependencyProperty HistogramStrokeProperty =
            DependencyProperty.Register("HistogramStroke", typeof(Brush), typeof(HistorgramDualSlider),
                new FrameworkPropertyMetadata
                {
                    DefaultValue = Brushes.Black
                }
            );

        public Brush HistogramStroke
        {
            get
            {
                return (Brush)GetValue(HistogramStrokeProperty);
            }
            set
            {
                SetValue(HistogramStrokeProperty, value);
            }
        }
        #endregion

        #region Public Properties

        public static readonly DependencyProperty HistogramFillProperty =
            DependencyProperty.Register("HistogramFill", typeof(Brush), typeof(HistorgramDualSlider),
                new FrameworkPropertyMetadata
                {
                    DefaultValue = Brushes.White
                }
            );

        public Brush HistogramFill
        {
            get
            {
                return (Brush)GetValue(HistogramFillProperty);
            }
            set
            {
                SetValue(HistogramFillProperty, value);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Lower end of the scale that every offset is measured against. A change here or in
        /// Maximum recomputes MinOffset, MaxOffset and the segment grid lengths; when Minimum
        /// equals Maximum, those derived fractions fall back to zero instead of dividing by zero.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty =
            DependencyProperty.Register("Minimum", typeof(Double), typeof(HistorgramDualSlider), new FrameworkPropertyMetadata()
            {
                DefaultValue = 0.0,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

        public Double Minimum
        {
            get
            {
                return (Double)GetValue(MinimumProperty);
            }
            set
            {
                SetValue(MinimumProperty, value);
            }
        }
        #endregion

        #region Public Properties

        public static readonly DependencyProperty MaximumProperty =
            DependencyProperty.Register("Maximum", typeof(Double), typeof(HistorgramDualSlider), new FrameworkPropertyMetadata()
            {
                DefaultValue = 1.0,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });

        public Double Maximum
        {
            get
            {
                return (Double)GetValue(MaximumProperty);
            }
            set
            {
                SetValue(MaximumProperty, value);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Binds two-way by default and pushes to the source on every change, so a bound source
        /// follows the value as it moves. OnPropertyChanged recomputes nothing when this or
        /// ValueMax changes.
        /// </summary>
        public static readonly DependencyProperty ValueMinProperty =
            DependencyProperty.Register("ValueMin", typeof(Double), typeof(HistorgramDualSlider), new FrameworkPropertyMetadata()
            {
                DefaultValue = 0.0,
                BindsTwoWayByDefault = true,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });

        public Double ValueMin
        {
            get
            {
                return (Double)GetValue(ValueMinProperty);
            }
            set
            {
                SetValue(ValueMinProperty, value);
            }
        }
        #endregion

        #region Public Properties

        public static readonly DependencyProperty ValueMaxProperty =
            DependencyProperty.Register("ValueMax", typeof(Double), typeof(HistorgramDualSlider), new FrameworkPropertyMetadata()
            {
                DefaultValue = 1.0,
                BindsTwoWayByDefault = true,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });

        public Double ValueMax
        {
            get
            {
                return (Double)GetValue(ValueMaxProperty);
            }
            set
            {
                SetValue(ValueMaxProperty, value);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// A position on the Minimum to Maximum scale. UpdateMinOffset turns it into the fraction
        /// MinOffset; for example, 50 on a 0 to 200 scale gives 0.25.
        /// </summary>
        public static readonly DependencyProperty GradientMinProperty =
            DependencyProperty.Register("GradientMin", typeof(Double), typeof(HistorgramDualSlider), new FrameworkPropertyMetadata()
            {
                DefaultValue = 0.0,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });

        public Double GradientMin
        {
            get
            {
                return (Double)GetValue(GradientMinProperty);
            }
            set
            {
                SetValue(GradientMinProperty, value);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Mapped by UpdateMaxOffset onto MaxOffset the same way GradientMin is mapped onto
        /// MinOffset.
        /// </summary>
        public static readonly DependencyProperty GradientMaxProperty =
            DependencyProperty.Register("GradientMax", typeof(Double), typeof(HistorgramDualSlider), new FrameworkPropertyMetadata()
            {
                DefaultValue = 1.0,
                DefaultUpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });

        public Double GradientMax
        {
            get
            {
                return (Double)GetValue(GradientMaxProperty);
            }
            set
            {
                SetValue(GradientMaxProperty, value);
            }
        }
        #endregion

        #region Public Properties

        /// <summary>
        /// Only Horizontal and Vertical are told apart. A change reruns UpdateOrientation, which
        /// derives IsHorizontal and IsVertical from this value.
        /// </summary>
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register("Orientation", typeof(Orientation), typeof(HistorgramDualSlider),
                new UIPropertyMetadata(Orientation.Horizontal));

        public Orientation Orientation
        {
            get
            {
                return (Orientation)GetValue(OrientationProperty);
            }
            set
            {
                SetValue(OrientationProperty, value);
            }
        }
        #endregion

        #region Public Properties

        public static readonly DependencyProperty SmallChangeProperty =
            DependencyProperty.Register("SmallChange", typeof(double), typeof(HistorgramDualSlider),
                new UIPropertyMetadata(1.0));

        public double SmallChange
        {
            get
            {
                return (double)GetValue(SmallChangeProperty);
            }
            set
            {
                SetValue(SmallChangeProperty, value);
            }
        }
        #endregion

        #region Public Properties

        public static readonly DependencyProperty LargeChangeProperty =
            DependencyProperty.Register("LargeChange", typeof(double), typeof(HistorgramDualSlider),
                new UIPropertyMetadata(10.0));

        public double LargeChange
        {
            get
            {
                return (double)GetValue(LargeChangeProperty);
            }
            set
            {
                SetValue(LargeChangeProperty, value);
            }
        }
        #endregion

        /// <summary>
        /// Sends each property change to the update methods that depend on it. The checks are
        /// separate ifs rather than an else chain, so one change can trigger several updates. The
        /// base call comes first so normal dependency-property notification still happens.
        /// Properties that are not listed, such as ValueMin, ValueMax or the colors, trigger no
        /// recomputation here.
        /// </summary>
        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            if (e.Property == OrientationProperty)
            {
                UpdateOrientation();
            }
            if (e.Property == HistogramProperty || e.Property == ParametricHistogramProperty)
            {
                UpdateHistogramPoints();
            }
            if (e.Property == GradientMinProperty)
            {
                UpdateMinOffset();
            }
            if (e.Property == GradientMaxProperty)
            {
                UpdateMaxOffset();
            }
            // Minimum and Maximum form the denominator of every offset, so both gradient offsets
            // and the segment grid lengths are rebuilt.
            if (e.Property == MinimumProperty || e.Property == MaximumProperty)
            {
                UpdateMinOffset();
                UpdateMaxOffset();

                UpdateSegmentGridLengths();
            }
            // Segment bounds feed the star lengths, and segment gradient bounds feed
            // SegmentMinOffset and SegmentMaxOffset; UpdateSegmentGridLengths computes all of them
            // together.
            if (e.Property == SegmentMinProperty || e.Property == SegmentMaxProperty ||
                e.Property == SegmentGradientMinProperty || e.Property == SegmentGradientMaxProperty)
            {
                UpdateSegmentGridLengths();
            }
        }

        #region Protected Methods
        /// <summary>
        /// Builds one closed outline. x is the bin value, y runs from 1 for the first bin down to 0
        /// for the last, and one extra point at each end, with x = 0, pins the outline to the
        /// baseline. With 5 bins, bin 2 sits at y = 1 - 2/4 = 0.5.
        /// </summary>
        private void UpdateHistogramPoints()
        {
            PointCollection points = new PointCollection();

            if (Histogram != null)
            {
                // Starts on the baseline at the top, so the outline closes along x = 0.
                points.Add(new Point(0.0, 1.0));
                for (int i = 0; i <= Histogram.NumBins - 1; i++)
                {
                    double binValue = Histogram.GetNormalizedBin(i);
                    if (ParametricHistogram)
                    {
                        binValue = Math.Pow(binValue, 0.2);
                    }

                    // y is the bin index as a fraction of NumBins - 1, flipped so index 0 lands at
                    // 1.0. The divisor is a double, so the fraction is not truncated by integer
                    // division.
                    points.Add(new Point(binValue, 1.0 - (i / (Histogram.NumBins - 1.0))));
                }
                // Ends on the baseline at the bottom, which gives the shape its closing edge back
                // to the starting point.
                points.Add(new Point(0.0, 0.0));
            }

            // Both shapes receive the same collection, built the same way whatever the
            // orientation.
            verticalHistogram.Points = points;
            horizontalHistogram.Points = points;
        }

        /// <summary>
        /// Applies Orientation to the layout, then recomputes everything that depends on it.
        /// IsHorizontal and IsVertical are set first because UpdateThumbs reads IsHorizontal to
        /// choose the cross size.
        /// </summary>
        private void UpdateOrientation()
        {
            IsHorizontal = Orientation == Orientation.Horizontal;
            IsVertical = Orientation == Orientation.Vertical;

            // Each slider is inset by 10 at the end opposite the other. Horizontally, Upper loses
            // 10 on the left and Lower loses 10 on the right; vertically, Upper loses 10 at the
            // bottom and Lower loses 10 at the top.
            UpperSlider.Margin = (IsHorizontal) ?
                new Thickness(10.0, 0.0, 0.0, 0.0) : new Thickness(0.0, 0.0, 0.0, 10.0);
            LowerSlider.Margin = (IsHorizontal) ?
                new Thickness(0.0, 0.0, 10.0, 0.0) : new Thickness(0.0, 10.0, 0.0, 0.0);

            // Only the alignment across the track is set, and the other axis keeps its earlier
            // value. After switching orientation back and forth, both alignments end up Center.
            if (IsHorizontal)
            {
                UpperSlider.VerticalAlignment = VerticalAlignment.Center;
                LowerSlider.VerticalAlignment = VerticalAlignment.Center;
            }
            else
            {
                UpperSlider.HorizontalAlignment = HorizontalAlignment.Center;
                LowerSlider.HorizontalAlignment = HorizontalAlignment.Center;
            }

            // The grid's cross size is pinned to the control's current actual size, and its length
            // along the track is set to NaN, which WPF treats as Auto. Because this reads
            // ActualWidth or ActualHeight, it needs a completed layout pass to produce a useful
            // size.
            if (IsVertical)
            {
                ContentGrid.Width = ActualWidth;
                ContentGrid.Height = Double.NaN;
            }
            else
            {
                ContentGrid.Height = ActualHeight;
                ContentGrid.Width = Double.NaN;
            }

            // Thumbs depend on the new cross size, so they are rebuilt before the offsets are
            // recomputed and the histogram points are refreshed.
            UpdateThumbs();
            UpdateMinOffset();
            UpdateMaxOffset();
            UpdateHistogramPoints();
        }

        /// <summary>
        /// Replaces the geometry of the Background, InnerBorder and OuterBorder paths inside both
        /// sliders' thumb templates with shapes sized to the control. Nothing happens unless both
        /// sliders' templates yield a PART_Track, so a call made before the templates are applied
        /// is skipped.
        /// </summary>
        private void UpdateThumbs()
        {
            // FindName on a template, with the slider as the templated parent, returns that
            // slider's instance of the named part; the as cast gives null if no such Track exists
            // yet.
            Track lst = LowerSlider.Template.FindName("PART_Track", LowerSlider) as Track;
            Track ust = UpperSlider.Template.FindName("PART_Track", UpperSlider) as Track;

            if (lst != null && ust != null)
            {
                double thickness;

                if (IsHorizontal)
                {
                    // Cross size less 3. For an ActualHeight of 23 the thickness is 20, so the
                    // shapes span y from -10 to +10.
                    thickness = this.ActualHeight - 3.0;
                }
                else
                {
                    thickness = this.ActualWidth - 3.0;
                }


                // A rounded rectangle 10 wide (x from -5 to +5) and thickness tall, centered on
                // the origin, with corners of radius 1 drawn as clockwise arcs. Its segments are
                // not stroked, so it only supplies the fill area.
                PathGeometry background = new PathGeometry();
                {
                    PathFigureCollection polygons = new PathFigureCollection();
                    {
                        PathFigure polygon = new PathFigure();
                        polygon.StartPoint = new Point(-5.0, -(thickness / 2.0 - 1.0));
                        polygon.Segments.Add(new ArcSegment(new Point(-4.0, -thickness / 2.0), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, false));
                        polygon.Segments.Add(new LineSegment(new Point(+4.0, -thickness / 2.0), false));
                        polygon.Segments.Add(new ArcSegment(new Point(+5.0, -(thickness / 2.0 - 1.0)), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, false));
                        polygon.Segments.Add(new LineSegment(new Point(+5.0, +thickness / 2.0 - 1.0), false));
                        polygon.Segments.Add(new ArcSegment(new Point(+4.0, +thickness / 2.0), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, false));
                        polygon.Segments.Add(new LineSegment(new Point(-4.0, +thickness / 2.0), false));
                        polygon.Segments.Add(new ArcSegment(new Point(-5.0, +thickness / 2.0 - 1.0), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, false));
                        polygon.IsClosed = true;
                        polygons.Add(polygon);
                    }

                    background.Figures = polygons;
                }

                // A plain rectangle inset by 1 inside the outline: x from -4 to +4, and y within
                // thickness / 2 - 1 of the center. With a thickness of 20 that is -9 to +9.
                PathGeometry innerBorder = new PathGeometry();
                {
                    PathFigureCollection polygons = new PathFigureCollection();
                    {
                        PathFigure polygon = new PathFigure();
                        polygon.StartPoint = new Point(-4.0, -(thickness / 2.0 - 1.0));
                        polygon.Segments.Add(new LineSegment(new Point(+4.0, -(thickness / 2.0 - 1.0)), true));
                        polygon.Segments.Add(new LineSegment(new Point(+4.0, +thickness / 2.0 - 1.0), true));
                        polygon.Segments.Add(new LineSegment(new Point(-4.0, +thickness / 2.0 - 1.0), true));
                        polygon.IsClosed = true;
                        polygons.Add(polygon);
                    }

                    innerBorder.Figures = polygons;
                }


                // The same rounded outline as the background, but with every segment stroked so
                // that it draws the border line.
                PathGeometry outerBorder = new PathGeometry();
                {
                    PathFigureCollection polygons = new PathFigureCollection();
                    {
                        PathFigure polygon = new PathFigure();
                        polygon.StartPoint = new Point(-5.0, -(thickness / 2.0 - 1.0));
                        polygon.Segments.Add(new ArcSegment(new Point(-4.0, -thickness / 2.0), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, true));
                        polygon.Segments.Add(new LineSegment(new Point(+4.0, -thickness / 2.0), true));
                        polygon.Segments.Add(new ArcSegment(new Point(+5.0, -(thickness / 2.0 - 1.0)), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, true));
                        polygon.Segments.Add(new LineSegment(new Point(+5.0, +thickness / 2.0 - 1.0), true));
                        polygon.Segments.Add(new ArcSegment(new Point(+4.0, +thickness / 2.0), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, true));
                        polygon.Segments.Add(new LineSegment(new Point(-4.0, +thickness / 2.0), true));
                        polygon.Segments.Add(new ArcSegment(new Point(-5.0, +thickness / 2.0 - 1.0), new Size(1.0, 1.0), 0.0, false, SweepDirection.Clockwise, true));
                        polygon.IsClosed = true;
                        polygons.Add(polygon);
                    }

                    outerBorder.Figures = polygons;
                }

                // The same three geometry objects are assigned to both thumbs, so the two thumbs
                // show identical shapes.
                Thumb thumb = lst.Thumb;
                Path backgroundElem = thumb.Template.FindName("Background", thumb) as Path;
                Path innerBorderElem = thumb.Template.FindName("InnerBorder", thumb) as Path;
                Path outerBorderElem = thumb.Template.FindName("OuterBorder", thumb) as Path;

                backgroundElem.Data = background;
                innerBorderElem.Data = innerBorder;
                outerBorderElem.Data = outerBorder;

                thumb = ust.Thumb;
                backgroundElem = thumb.Template.FindName("Background", thumb) as Path;
                innerBorderElem = thumb.Template.FindName("InnerBorder", thumb) as Path;
                outerBorderElem = thumb.Template.FindName("OuterBorder", thumb) as Path;

                backgroundElem.Data = background;
                innerBorderElem.Data = innerBorder;
                outerBorderElem.Data = outerBorder;
            }
        }

        #endregion

        #region Dependency Properties

        /// <summary>
        /// Gets or sets the <see cref="IsVertical" /> property value.
        /// </summary>
        /// <returns>
        /// The property value.
        /// </returns>
        public Boolean IsVertical
        {
            get
            {
                return (Boolean)GetValue(IsVerticalProperty);
            }
            set
            {
                SetValue(IsVerticalProperty, value);
            }
        }

        /// <summary>
        /// Gets or sets the <see cref="IsHorizontal" /> property value.
        /// </summary>
        /// <returns>
        /// The property value.
        /// </returns>
        public Boolean IsHorizontal
        {
            get
            {
                return (Boolean)GetValue(IsHorizontalProperty);
            }
            set
            {
                SetValue(IsHorizontalProperty, value);
            }
        }

        /// <summary>
        /// Identified the <see cref="IsVertical" /> dependency property.
        /// </summary>
        /// <returns>
        /// The identifier for the <see cref="IsVertical" /> Dependency
        /// Property.
        /// </returns>
        public static readonly DependencyProperty IsVerticalProperty =
            DependencyProperty.Register("IsVertical", typeof(Boolean),
                typeof(HistorgramDualSlider), new UIPropertyMetadata(false));

        /// <summary>
        /// Identified the <see cref="IsHorizontal" /> dependency property.
        /// </summary>
        /// <returns>
        /// The identifier for the <see cref="IsHorizontal" /> Dependency
        /// Property.
        /// </returns>
        public static readonly DependencyProperty IsHorizontalProperty =
            DependencyProperty.Register("IsHorizontal", typeof(Boolean),
                typeof(HistorgramDualSlider), new UIPropertyMetadata(true));
        #endregion

        /// <summary>
        /// Runs the orientation work and the segment layout once the control has loaded, when
        /// templates are applied and actual sizes are known. At that point UpdateThumbs can find
        /// its tracks and size its shapes.
        /// </summary>
        private void root_Loaded(object sender, RoutedEventArgs e)
        {
            UpdateOrientation();
            UpdateSegmentGridLengths();
        }

        

        /// <summary>
        /// Recomputes MinOffset, which is derived from GradientMin, Minimum and Maximum rather than
        /// from the slider's new value.
        /// </summary>
        private void LowerSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateMinOffset();
        }

        /// <summary>
        /// Maps GradientMin onto 0 to 1 across Minimum to Maximum without clamping, so values
        /// outside the range give offsets below 0 or above 1. Equal bounds give 0 rather than
        /// infinity or NaN.
        /// </summary>
        private void UpdateMinOffset()
        {
            if (Minimum != Maximum)
            {
                MinOffset = (GradientMin - Minimum) / (Maximum - Minimum);
            }
            else
            {
                MinOffset = 0.0;
            }
        }

        /// <summary>
        /// Recomputes MaxOffset, which is derived from GradientMax, Minimum and Maximum rather than
        /// from the slider's new value.
        /// </summary>
        private void UpperSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            UpdateMaxOffset();
        }

        /// <summary>
        /// Same mapping as UpdateMinOffset, applied to GradientMax; for example, 150 on a 0 to 200
        /// scale gives 0.75. Equal bounds give 0, not the registered default of 1.
        /// </summary>
        private void UpdateMaxOffset()
        {
            if (Minimum != Maximum)
            {
                MaxOffset = (GradientMax - Minimum) / (Maximum - Minimum);
            }
            else
            {
                MaxOffset = 0.0;
            }
        }

        /// <summary>
        /// The CLR wrapper is private, but the registered property is public, so bindings by name
        /// can still read this computed value; the same holds for the other private wrappers below.
        /// </summary>
        private double MinOffset
        {
            get { return (double)GetValue(MinOffsetProperty); }
            set { SetValue(MinOffsetProperty, value); }
        }
        public static readonly DependencyProperty MinOffsetProperty =
            DependencyProperty.Register("MinOffset", typeof(double), typeof(HistorgramDualSlider), new UIPropertyMetadata(0.0));

        private double MaxOffset
        {
            get { return (double)GetValue(MaxOffsetProperty); }
            set { SetValue(MaxOffsetProperty, value); }
        }
        public static readonly DependencyProperty MaxOffsetProperty =
            DependencyProperty.Register("MaxOffset", typeof(double), typeof(HistorgramDualSlider), new UIPropertyMetadata(1.0));

        /// <summary>
        /// Defaults to black, the same value the constructor assigns.
        /// </summary>
        public Color ValueMinColor
        {
            get { return (Color)GetValue(ValueMinColorProperty); }
            set { SetValue(ValueMinColorProperty, value); }
        }
        public static readonly DependencyProperty ValueMinColorProperty =
            DependencyProperty.Register("ValueMinColor", typeof(Color), typeof(HistorgramDualSlider), new UIPropertyMetadata(Colors.Black));

        public Color ValueMaxColor
        {
            get { return (Color)GetValue(ValueMaxColorProperty); }
            set { SetValue(ValueMaxColorProperty, value); }
        }
        public static readonly DependencyProperty ValueMaxColorProperty =
            DependencyProperty.Register("ValueMaxColor", typeof(Color), typeof(HistorgramDualSlider), new UIPropertyMetadata(Colors.White));

        public Boolean SegmentVisible
        {
            get { return (Boolean)GetValue(SegmentVisibleProperty); }
            set { SetValue(SegmentVisibleProperty, value); }
        }
        public static readonly DependencyProperty SegmentVisibleProperty =
            DependencyProperty.Register("SegmentVisible", typeof(Boolean), typeof(HistorgramDualSlider), new UIPropertyMetadata(false));

        public Color SegmentMinColor
        {
            get { return (Color)GetValue(SegmentMinColorProperty); }
            set { SetValue(SegmentMinColorProperty, value); }
        }
        public static readonly DependencyProperty SegmentMinColorProperty =
            DependencyProperty.Register("SegmentMinColor", typeof(Color), typeof(HistorgramDualSlider), new UIPropertyMetadata(Colors.Blue));

        public Color SegmentMaxColor
        {
            get { return (Color)GetValue(SegmentMaxColorProperty); }
            set { SetValue(SegmentMaxColorProperty, value); }
        }
        public static readonly DependencyProperty SegmentMaxColorProperty =
            DependencyProperty.Register("SegmentMaxColor", typeof(Color), typeof(HistorgramDualSlider), new UIPropertyMetadata(Colors.Green));

        /// <summary>
        /// Lower bound of the highlighted segment on the Minimum to Maximum scale. Changing it or
        /// SegmentMax resizes the three segment grid lengths.
        /// </summary>
        public Double SegmentMin
        {
            get { return (Double)GetValue(SegmentMinProperty); }
            set { SetValue(SegmentMinProperty, value); }
        }
        public static readonly DependencyProperty SegmentMinProperty =
            DependencyProperty.Register("SegmentMin", typeof(Double), typeof(HistorgramDualSlider), new UIPropertyMetadata(0.0));

        public Double SegmentMax
        {
            get { return (Double)GetValue(SegmentMaxProperty); }
            set { SetValue(SegmentMaxProperty, value); }
        }
        public static readonly DependencyProperty SegmentMaxProperty =
            DependencyProperty.Register("SegmentMax", typeof(Double), typeof(HistorgramDualSlider), new UIPropertyMetadata(1.0));

        /// <summary>
        /// A position on the SegmentMin to SegmentMax scale, not on Minimum to Maximum.
        /// UpdateSegmentGridLengths turns it and SegmentGradientMax into SegmentMinOffset and
        /// SegmentMaxOffset.
        /// </summary>
        public Double SegmentGradientMin
        {
            get { return (Double)GetValue(SegmentGradientMinProperty); }
            set { SetValue(SegmentGradientMinProperty, value); }
        }
        public static readonly DependencyProperty SegmentGradientMinProperty =
            DependencyProperty.Register("SegmentGradientMin", typeof(Double), typeof(HistorgramDualSlider), new UIPropertyMetadata(0.0));

        public Double SegmentGradientMax
        {
            get { return (Double)GetValue(SegmentGradientMaxProperty); }
            set { SetValue(SegmentGradientMaxProperty, value); }
        }
        public static readonly DependencyProperty SegmentGradientMaxProperty =
            DependencyProperty.Register("SegmentGradientMax", typeof(Double), typeof(HistorgramDualSlider), new UIPropertyMetadata(1.0));

        /// <summary>
        /// Star length of the part before the segment. The three defaults, 4*, 4* and 2*, add up to
        /// 10, the same total UpdateSegmentGridLengths produces.
        /// </summary>
        private GridLength SegmentMinGridLength
        {
            get { return (GridLength)GetValue(SegmentMinGridLengthProperty); }
            set { SetValue(SegmentMinGridLengthProperty, value); }
        }
        public static readonly DependencyProperty SegmentMinGridLengthProperty =
            DependencyProperty.Register("SegmentMinGridLength", typeof(GridLength), typeof(HistorgramDualSlider), new UIPropertyMetadata(new GridLength(4, GridUnitType.Star)));

        private GridLength SegmentMaxGridLength
        {
            get { return (GridLength)GetValue(SegmentMaxGridLengthProperty); }
            set { SetValue(SegmentMaxGridLengthProperty, value); }
        }
        public static readonly DependencyProperty SegmentMaxGridLengthProperty =
            DependencyProperty.Register("SegmentMaxGridLength", typeof(GridLength), typeof(HistorgramDualSlider), new UIPropertyMetadata(new GridLength(4, GridUnitType.Star)));

        private GridLength SegmentCentralGridLength
        {
            get { return (GridLength)GetValue(SegmentCentralGridLengthProperty); }
            set { SetValue(SegmentCentralGridLengthProperty, value); }
        }
        public static readonly DependencyProperty SegmentCentralGridLengthProperty =
            DependencyProperty.Register("SegmentCentralGridLength", typeof(GridLength), typeof(HistorgramDualSlider), new UIPropertyMetadata(new GridLength(2, GridUnitType.Star)));

        private double SegmentMinOffset
        {
            get { return (double)GetValue(SegmentMinOffsetProperty); }
            set { SetValue(SegmentMinOffsetProperty, value); }
        }
        public static readonly DependencyProperty SegmentMinOffsetProperty =
            DependencyProperty.Register("SegmentMinOffset", typeof(double), typeof(HistorgramDualSlider), new UIPropertyMetadata(0.0));

        private double SegmentMaxOffset
        {
            get { return (double)GetValue(SegmentMaxOffsetProperty); }
            set { SetValue(SegmentMaxOffsetProperty, value); }
        }
        public static readonly DependencyProperty SegmentMaxOffsetProperty =
            DependencyProperty.Register("SegmentMaxOffset", typeof(double), typeof(HistorgramDualSlider), new UIPropertyMetadata(1.0));


        /// <summary>
        /// Splits the track into star lengths before, inside and after the segment, scaled to total
        /// 10, then places the segment's gradient bounds within the segment. With Minimum 0,
        /// Maximum 100, SegmentMin 20 and SegmentMax 70, the offsets are 0.2 and 0.7, giving 2*
        /// before, 5* inside and 3* after.
        /// </summary>
        private void UpdateSegmentGridLengths()
        {
            double offsetMin;
            double offsetMax;

            // Equal bounds would divide by zero, so both offsets become 0. That makes the before
            // and central parts zero and the after part 10*.
            if (Maximum != Minimum)
            {
                offsetMin = (SegmentMin - Minimum) / (Maximum - Minimum);
                offsetMax = (SegmentMax - Minimum) / (Maximum - Minimum);
            }
            else
            {
                offsetMin = 0.0;
                offsetMax = 0.0;
            }
            // A segment bound outside Minimum to Maximum, or a range set in passing with Minimum
            // above Maximum, is held to the track, since a star weight cannot be negative.
            offsetMin = Math.Min(Math.Max(offsetMin, 0.0), 1.0);
            // offsetMax is held at no less than offsetMin, so the central length cannot go
            // negative; a SegmentMax below SegmentMin yields a zero-width central part.
            offsetMax = Math.Min(Math.Max(offsetMax, offsetMin), 1.0);

            SegmentMinGridLength = new GridLength(10.0 * offsetMin, GridUnitType.Star);
            // The remainder after the segment's upper end: 10 * (1 - 0.7) = 3 in the example.
            SegmentMaxGridLength = new GridLength(10.0 * (1.0 - offsetMax), GridUnitType.Star);
            SegmentCentralGridLength = new GridLength(10.0 * (offsetMax - offsetMin), GridUnitType.Star);
            // The segment gradient offsets are not clamped, so gradient bounds outside the segment
            // give values below 0 or above 1. With SegmentMin 20, SegmentMax 70 and
            // SegmentGradientMin 30, the minimum offset is 10 / 50 = 0.2; equal segment bounds
            // give 0 for both offsets.
            if (SegmentMax != SegmentMin)
            {
                SegmentMinOffset = (SegmentGradientMin - SegmentMin) / (SegmentMax - SegmentMin);
                SegmentMaxOffset = (SegmentGradientMax - SegmentMin) / (SegmentMax - SegmentMin);
            }
            else
            {
                SegmentMinOffset = 0.0;
                SegmentMaxOffset = 0.0;
            }
        }
    }
}
