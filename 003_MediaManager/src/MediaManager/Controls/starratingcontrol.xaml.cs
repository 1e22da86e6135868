/*
 * A WPF star-rating control that shows a row of StarControl shapes in starsStackPanel and colours
 * the first Value of them with the highlight brushes. Setting Value or NumberOfStars clamps the
 * new number to Minimum..Maximum, then rebuilds the row through SetupStars, which ends by calling
 * HighlightStars. Hovering a star previews its rating by re-highlighting up to that star, leaving
 * the panel restores the highlight to Value, and a left click writes the star's rating into the
 * Rating of the DataContext item. The star brushes are read afresh each time HighlightStars runs.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MediaManager.Controls
{
    /// <summary>
    /// Interaction logic for StarRatingControl.xaml
    /// </summary>
    public partial class StarRatingControl : UserControl
    {
        #region DependencyProperties

        /// <summary>
        /// The brush is copied onto the control's own Background when it changes; the default is
        /// Transparent.
        /// </summary>
        public static readonly DependencyProperty BackgroundColorProperty;
        public static readonly DependencyProperty StarFillProperty;
        public static readonly DependencyProperty StarStrokeProperty;
        public static readonly DependencyProperty StarHighlightFillProperty;
        public static readonly DependencyProperty StarHighlightStrokeProperty;
        /// <summary>
        /// The current rating, which is also the number of highlighted stars; CoerceValueValue
        /// keeps it within Minimum..Maximum.
        /// </summary>
        public static readonly DependencyProperty ValueProperty;
        /// <summary>
        /// The number of star shapes built. It is clamped against the same Minimum..Maximum range
        /// as Value, so with the defaults 0 and 5 at most five stars appear.
        /// </summary>
        public static readonly DependencyProperty NumberOfStarsProperty;
        /// <summary>
        /// Maximum and Minimum have no change callbacks, so changing them does not re-clamp Value
        /// or NumberOfStars until one of those is set again.
        /// </summary>
        public static readonly DependencyProperty MaximumProperty;
        public static readonly DependencyProperty MinimumProperty;
        public static DependencyProperty IsReadOnlyProperty;

        #endregion

        /// <summary>
        /// Registers every property with its default and callbacks once, before any instance is
        /// created.
        /// </summary>
        static StarRatingControl()
        {
            BackgroundColorProperty = DependencyProperty.Register("BackgroundColor", typeof(SolidColorBrush), typeof(StarRatingControl), new FrameworkPropertyMetadata(Brushes.Transparent, OnBackgroundColorChanged));
            StarFillProperty = DependencyProperty.Register("StarFill", typeof(SolidColorBrush), typeof(StarRatingControl), new FrameworkPropertyMetadata(Brushes.LightGray, OnStarFillChanged));
            StarStrokeProperty = DependencyProperty.Register("StarStroke", typeof(SolidColorBrush), typeof(StarRatingControl), new FrameworkPropertyMetadata(Brushes.DarkGray, OnStarStrokeChanged));
            StarHighlightFillProperty = DependencyProperty.Register("StarHighlightFill", typeof(SolidColorBrush), typeof(StarRatingControl), new FrameworkPropertyMetadata(Brushes.Gray, OnStarHighlightFillChanged));
            StarHighlightStrokeProperty = DependencyProperty.Register("StarHighlightStroke", typeof(SolidColorBrush), typeof(StarRatingControl), new FrameworkPropertyMetadata(Brushes.DarkGray, OnStarHighlightStrokeChanged));
            // WPF runs the coerce callback before the changed callback, so OnValueChanged and
            // OnNumberOfStarsChanged receive a clamped number. The changed callback fires only
            // when the clamped number differs from the old one. For example, setting Value to 9
            // with Maximum 5 stores 5.
            ValueProperty = DependencyProperty.Register("Value", typeof(Int32), typeof(StarRatingControl), new FrameworkPropertyMetadata(0, new PropertyChangedCallback(OnValueChanged), new CoerceValueCallback(CoerceValueValue)));
            NumberOfStarsProperty = DependencyProperty.Register("NumberOfStars", typeof(Int32), typeof(StarRatingControl), new FrameworkPropertyMetadata(1, new PropertyChangedCallback(OnNumberOfStarsChanged), new CoerceValueCallback(CoerceNumberOfStarsValue)));
            MaximumProperty = DependencyProperty.Register("Maximum", typeof(Int32), typeof(StarRatingControl), new FrameworkPropertyMetadata(5));
            MinimumProperty = DependencyProperty.Register("Minimum", typeof(Int32), typeof(StarRatingControl), new FrameworkPropertyMetadata(0));
            StarRatingControl.IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(StarRatingControl), new PropertyMetadata(true));
        }
        public StarRatingControl()
        {
            // Any exception from InitializeComponent is caught and discarded, so construction
            // itself does not fail. SetupStars depends on starsStackPanel, which this call
            // creates.
            try { InitializeComponent(); } catch (Exception) { }
        }

        #region Properties

        public SolidColorBrush BackgroundColor
        {
            get
            {
                return (SolidColorBrush)GetValue(BackgroundColorProperty);
            }
            set
            {
                SetValue(BackgroundColorProperty, value);
            }
        }
        public SolidColorBrush StarFill
        {
            get
            {
                return (SolidColorBrush)GetValue(StarFillProperty);
            }
            set
            {
                SetValue(StarFillProperty, value);
            }
        }
        public SolidColorBrush StarStroke
        {
            get
            {
                return (SolidColorBrush)GetValue(StarStrokeProperty);
            }
            set
            {
                SetValue(StarStrokeProperty, value);
            }
        }
        public SolidColorBrush StarHighlightFill
        {
            get
            {
                return (SolidColorBrush)GetValue(StarHighlightFillProperty);
            }
            set
            {
                SetValue(StarHighlightFillProperty, value);
            }
        }
        public SolidColorBrush StarHighlightStroke
        {
            get
            {
                return (SolidColorBrush)GetValue(StarHighlightStrokeProperty);
            }
            set
            {
                SetValue(StarHighlightStrokeProperty, value);
            }
        }
        public int Value
        {
            get
            {
                return (int)GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }
        public int NumberOfStars
        {
            get
            {
                return (int)GetValue(NumberOfStarsProperty);
            }
            set
            {
                SetValue(NumberOfStarsProperty, value);
            }
        }
        public int Maximum
        {
            get
            {
                return (int)GetValue(MaximumProperty);
            }
            set
            {
                SetValue(MaximumProperty, value);
            }
        }

        public int Minimum
        {
            get
            {
                return (int)GetValue(MinimumProperty);
            }
            set
            {
                SetValue(MinimumProperty, value);
            }
        }

        public bool IsReadOnly
        {
            get
            {
                return (bool)GetValue(IsReadOnlyProperty);
            }
            set
            {
                SetValue(IsReadOnlyProperty, value);
            }
        }

        #endregion

        private static void OnBackgroundColorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StarRatingControl control = (StarRatingControl)d;

            // The brush goes to the inherited Background property, which is what the control
            // paints behind the stars.
            control.Background = (SolidColorBrush)e.NewValue;
        }

        private static void OnStarFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StarRatingControl control = (StarRatingControl)d;
        }

        private static void OnStarStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StarRatingControl control = (StarRatingControl)d;
        }

        private static void OnStarHighlightFillChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StarRatingControl control = (StarRatingControl)d;
        }

        private static void OnStarHighlightStrokeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            StarRatingControl control = (StarRatingControl)d;

            // Only the highlighted stars take the new stroke.
            HighlightStars(control, control.Value);

        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            d.CoerceValue(MinimumProperty);
            d.CoerceValue(MaximumProperty);

            StarRatingControl control = (StarRatingControl)d;
            // A Value change rebuilds the whole star row, not just its colours, so every star's
            // Tag and handlers are created anew.
            SetupStars(control);


        }

        /// <summary>
        /// Clamps a requested Value to Minimum..Maximum, testing the lower bound first. With
        /// Minimum 0 and Maximum 5, -2 becomes 0 and 7 becomes 5. If Minimum exceeds Maximum, the
        /// result ends at Maximum.
        /// </summary>
        private static Object CoerceValueValue(DependencyObject d, Object value)
        {
            StarRatingControl control = (StarRatingControl)d;

            int i = (int)value;
            if (i < control.Minimum)
            {
                i = control.Minimum;
            }
            if (i > control.Maximum)
            {
                i = control.Maximum;
            }

            return i;

        }
        private static void OnNumberOfStarsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {

            d.CoerceValue(MinimumProperty);
            d.CoerceValue(MaximumProperty);

            StarRatingControl control = (StarRatingControl)d;
            SetupStars(control);

        }
        /// <summary>
        /// Clamps the star count exactly as Value is clamped, so the number of stars is bounded by
        /// the rating range. With the defaults, asking for 10 stars yields 5.
        /// </summary>
        private static Object CoerceNumberOfStarsValue(DependencyObject d, Object value)
        {
            StarRatingControl control = (StarRatingControl)d;

            int i = (int)value;

            if (i < control.Minimum)
            {
                i = control.Minimum;
            }
            if (i > control.Maximum)
            {
                i = control.Maximum;
            }

            return i;

        }
        /// <summary>
        /// Rebuilds the row from scratch. Clearing the panel drops the old stars, and each new star
        /// gets a 1-based rating in Tag plus the hover and click handlers that read it. For
        /// example, NumberOfStars 3 creates stars tagged 1, 2 and 3, which are then coloured from
        /// the current Value.
        /// </summary>
        private static void SetupStars(StarRatingControl control)
        {
            control.starsStackPanel.Children.Clear();

            for (int i = 0; i < control.NumberOfStars; i++)
            {

                StarControl star = new StarControl();
                star.Tag = i + 1;
                star.MouseEnter += control.star_MouseEnter;
                star.PreviewMouseLeftButtonDown += control.stars_PreviewMouseLeftButtonDown;

                // On the just-cleared panel, inserting at i appends each star, so panel order
                // matches the Tag order that HighlightStars relies on.
                control.starsStackPanel.Children.Insert(i, star);
            }

            HighlightStars(control, control.Value);
        }


        #region Event Handlers and Logics


        /// <summary>
        /// Colours the stars in panel order, counting value down by one per star. While it is still
        /// positive, a star gets the highlight brushes; after that, stars get the plain ones. Five
        /// stars with value 3 give stars 1–3 highlighted and 4–5 plain. A value of 0 or below
        /// leaves all plain, and a value above the count highlights all. Every child of
        /// starsStackPanel must be a StarControl, or the foreach cast throws.
        /// </summary>
        private static void HighlightStars(StarRatingControl control, int value)
        {
            foreach (StarControl star in control.starsStackPanel.Children)
            {
                if (value > 0)
                {
                    star.Fill = control.StarHighlightFill;
                    star.Stroke = control.StarHighlightStroke;
                }
                else
                {
                    star.Fill = control.StarFill;
                    star.Stroke = control.StarStroke;
                }
                value--;
            }
        }

        /// <summary>
        /// Hover preview only: it highlights up to the hovered star using its Tag and leaves Value
        /// unchanged.
        /// </summary>
        private void star_MouseEnter(object sender, MouseEventArgs e)
        {
            StarControl star = sender as StarControl;

            if (star != null)
            {
                int rating = (int)star.Tag;
                HighlightStars(this, rating);

            }
        }

        private void stars_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // SetupStars stored an int in Tag, so the unboxing cast below succeeds for the stars
            // it created.
            StarControl star = sender as StarControl;

            if (star != null)
            {
                // The click writes the star's 1-based rating into Rating on the DataContext, whose
                // as-cast result is used without a check. The DataContext must therefore be a
                // PVControlPointManagedLibrary.PVMediaItemM. Value itself is not assigned here.
                int rating = (int)star.Tag;

                (DataContext as PVControlPointManagedLibrary.PVMediaItemM).Rating = rating;

                // Marking the tunnelling preview event handled also marks the bubbling
                // MouseLeftButtonDown, which shares these event args, as handled, so ordinary
                // handlers of that event do not run.
                e.Handled = true;
            }
        }


        /// <summary>
        /// Ends the hover preview by restoring the highlight to the stored Value.
        /// </summary>
        private void starsStackPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            HighlightStars(this, this.Value);
        }
        #endregion
    }
}
