// Plain stand-in for Xceed's Toolkit IntegerUpDown, written for this project.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Xceed.Wpf.Toolkit
{
    public class IntegerUpDown : Control
    {
        static IntegerUpDown()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(IntegerUpDown), new FrameworkPropertyMetadata(typeof(IntegerUpDown)));
        }

        TextBox text;

        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            nameof(Value), typeof(int?), typeof(IntegerUpDown),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, e) => ((IntegerUpDown)d).OnValueChanged(e), (d, v) => ((IntegerUpDown)d).Coerce((int?)v)));

        public int? Value
        {
            get => (int?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        /// <summary>
        /// Minimum and Maximum default to null here, so Value is unbounded until they are set.
        /// Xceed's IntegerUpDown defaults them to int.MinValue and int.MaxValue.
        /// </summary>
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register(
            nameof(Minimum), typeof(int?), typeof(IntegerUpDown), new PropertyMetadata(null, OnLimitChanged));

        public int? Minimum
        {
            get => (int?)GetValue(MinimumProperty);
            set => SetValue(MinimumProperty, value);
        }

        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register(
            nameof(Maximum), typeof(int?), typeof(IntegerUpDown), new PropertyMetadata(null, OnLimitChanged));

        public int? Maximum
        {
            get => (int?)GetValue(MaximumProperty);
            set => SetValue(MaximumProperty, value);
        }

        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register(
            nameof(Increment), typeof(int), typeof(IntegerUpDown), new PropertyMetadata(1));

        public int Increment
        {
            get => (int)GetValue(IncrementProperty);
            set => SetValue(IncrementProperty, value);
        }

        public static readonly RoutedEvent ValueChangedEvent = EventManager.RegisterRoutedEvent(
            nameof(ValueChanged), RoutingStrategy.Bubble, typeof(RoutedPropertyChangedEventHandler<object>), typeof(IntegerUpDown));

        public event RoutedPropertyChangedEventHandler<object> ValueChanged
        {
            add => AddHandler(ValueChangedEvent, value);
            remove => RemoveHandler(ValueChangedEvent, value);
        }

        static void OnLimitChanged(DependencyObject d, DependencyPropertyChangedEventArgs e) => d.CoerceValue(ValueProperty);

        int? Coerce(int? v)
        {
            if (v == null) return null;
            if (Maximum != null && v > Maximum) v = Maximum;
            if (Minimum != null && v < Minimum) v = Minimum;
            return v;
        }

        void OnValueChanged(DependencyPropertyChangedEventArgs e)
        {
            ShowValue();
            RaiseEvent(new RoutedPropertyChangedEventArgs<object>(e.OldValue, e.NewValue, ValueChangedEvent));
        }

        void ShowValue()
        {
            if (text != null) text.Text = Value?.ToString() ?? "";
        }

        // Takes the typed number; invalid text shows the value again.
        void Commit()
        {
            if (int.TryParse(text.Text.Trim(), out int v)) Value = v;
            ShowValue();
        }

        void Step(int sign)
        {
            // A typed number counts before the step.
            if (text != null) Commit();
            Value = (Value ?? Minimum ?? 0) + sign * Increment;
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            if (text != null)
            {
                text.LostFocus -= OnTextLostFocus;
                text.KeyDown -= OnTextKeyDown;
            }
            text = GetTemplateChild("PART_TextBox") as TextBox;
            if (text != null)
            {
                text.LostFocus += OnTextLostFocus;
                text.KeyDown += OnTextKeyDown;
                ShowValue();
            }
            if (GetTemplateChild("PART_Up") is ButtonBase up) up.Click += (s, e) => Step(1);
            if (GetTemplateChild("PART_Down") is ButtonBase down) down.Click += (s, e) => Step(-1);
        }

        void OnTextLostFocus(object sender, RoutedEventArgs e) => Commit();

        void OnTextKeyDown(object sender, KeyEventArgs e)
        {
            // Left unhandled, so that Enter also reaches the window's default button.
            if (e.Key == Key.Enter) Commit();
        }
    }
}
