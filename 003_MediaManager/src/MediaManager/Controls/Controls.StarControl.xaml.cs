/*
 * Draws a single star whose fill and outline brushes can be set or bound from outside the control.
 * The constructor makes the control its own data context and sizes the inner star grid to a fixed
 * square. Fill and Stroke are dependency properties whose change callbacks copy each new brush
 * onto the inner star element, so the star changes only when a value is actually set.
 */
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows;

namespace MediaManager.Controls
{
    public partial class StarControl : UserControl
    {
        public StarControl()
        {
            // With the control as its own data context, bindings in its XAML that name no source
            // resolve against Fill, Stroke and the other properties of this control.
            this.DataContext = this;
            InitializeComponent();

            // starGrid exists only after InitializeComponent, so its size is set here, making it a
            // 12 by 12 square from STAR_SIZE.
            starGrid.Width = STAR_SIZE;
            starGrid.Height = STAR_SIZE;
        }

        private const int STAR_SIZE = 12;

        // Using a DependencyProperty as the backing store for Fill.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty FillProperty =
            DependencyProperty.Register("Fill", typeof(Brush), typeof(StarControl), new FrameworkPropertyMetadata(Brushes.Transparent, OnFillChanged));

        /// <summary>
        /// Settable by binding or style; the inner star picks up the brush only through
        /// OnFillChanged.
        /// </summary>
        public Brush Fill
        {
            get { return (Brush)GetValue(FillProperty); }
            set { SetValue(FillProperty, value); }
        }

        /// <summary>
        /// WPF does not raise this callback for the Transparent default, so the star keeps its XAML
        /// fill until a value is assigned.
        /// </summary>
        private static void OnFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StarControl starControl = (StarControl)d;
            starControl.star.Fill = (Brush)e.NewValue;
        }

        // Using a DependencyProperty as the backing store for Stroke.  This enables animation, styling, binding, etc...
        public static readonly DependencyProperty StrokeProperty =
            DependencyProperty.Register("Stroke", typeof(SolidColorBrush), typeof(StarControl), new FrameworkPropertyMetadata(Brushes.Transparent, OnStrokeChanged));

        public SolidColorBrush Stroke
        {
            get { return (SolidColorBrush)GetValue(StrokeProperty); }
            set { SetValue(StrokeProperty, value); }
        }

        /// <summary>
        /// Mirrors OnFillChanged: the new stroke brush is pushed straight onto the inner star
        /// element.
        /// </summary>
        private static void OnStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StarControl starControl = (StarControl)d;
            starControl.star.Stroke = (SolidColorBrush)e.NewValue;
        }
    }
}
