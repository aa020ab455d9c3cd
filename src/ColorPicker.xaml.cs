/*
 * Lets the user pick a named System.Drawing color: each button carries a color name in its Tag,
 * and clicking a button sets SelectedColor from that name. Every change of SelectedColor walks the
 * logical tree. Each Border whose Tag names the same color gets a blue outline, and every other
 * Border is cleared to transparent.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Rendario.Applications.Perseus.Views
{
    /// <summary>
    /// Interaction logic for ColorPicker.xaml
    /// </summary>
    public partial class ColorPicker : UserControl
    {
        /// <summary>
        /// Uses System.Drawing.Color rather than a WPF Color, with Cyan as the default. The default
        /// raises no change notification, so the borders keep their XAML brushes until
        /// SelectedColor first gets a new value.
        /// </summary>
        public static readonly DependencyProperty SelectedColorProperty =
            DependencyProperty.Register("SelectedColor", typeof(System.Drawing.Color), typeof(ColorPicker),
                new FrameworkPropertyMetadata(System.Drawing.Color.Cyan)
                {
                    BindsTwoWayByDefault = true,
                    DefaultUpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged,
                });
        
        public System.Drawing.Color SelectedColor
        {
            get { return (System.Drawing.Color)this.GetValue(SelectedColorProperty); }
            set { this.SetValue(SelectedColorProperty, value); }
        }
        
        public ColorPicker()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            // Tag must be a string. Color.FromName turns, for example, "Red" into the known color
            // Red, and the setter then triggers OnPropertyChanged.
            SelectedColor = System.Drawing.Color.FromName((string)((Button)sender).Tag);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);

            // This filter is needed because OnPropertyChanged fires for every dependency property,
            // including inherited ones such as Width.
            if (e.Property.Equals(SelectedColorProperty))
            {
                ForEachControlRecursive(this, (_e) => { HighLightButton(_e); } );
            }
        }

        private void HighLightButton(FrameworkElement e)
        {
            if (!(e is Border))
                return;
            else
            {
                Border b = (e as Border);
                // System.Drawing.Color equality also compares name and known-color state, so a
                // color built with FromArgb never matches a named Tag, even when the ARGB values
                // agree. A non-string Tag throws InvalidCastException here.
                if (System.Drawing.Color.FromName((string)b.Tag) == this.SelectedColor)
                    b.BorderBrush = new SolidColorBrush(Colors.MediumBlue);
                else
                    b.BorderBrush = new SolidColorBrush(Colors.Transparent);
            }
        }

        private static void ForEachControlRecursive(object root, Action<FrameworkElement> action)
        {
            // Works pre-order: the action runs on root before its children. Nodes that are not
            // FrameworkElements, such as content strings, are skipped but are still searched if
            // they are DependencyObjects.
            FrameworkElement ele = root as FrameworkElement;
            if (ele != null)
            {
                action(ele);
            }

            if (root is DependencyObject)
            {
                // search the logical tree, this can include elements that aren't neccesarily part of the visual
                foreach (object child in LogicalTreeHelper.GetChildren((DependencyObject)root))
                {
                    ForEachControlRecursive(child, action);
                }
            }
        }
    }
}
