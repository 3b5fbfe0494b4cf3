// Stand-in for the Extended WPF Toolkit (Xceed.Wpf.Toolkit), which is not served here: working IntegerUpDown,
// DecimalUpDown and TimePicker controls with only the members the views use.
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/toolkit", "Xceed.Wpf.Toolkit")]

namespace Xceed.Wpf.Toolkit
{
    /// <summary>
    /// Imitates the toolkit's up/down input controls as working WPF controls. A text box two-way
    /// bound to Text feeds typed values through each control's TryParse into Value. The step
    /// buttons, arrow keys and mouse wheel move Value through Add and Clamp. A changed Value is
    /// written back to Text through FormatValue, and the isSyncing flag stops each direction from
    /// echoing the other. Leaving the text box clamps the value and rewrites the text. This
    /// DateTimeFormat has only Custom, where the toolkit's enum also lists standard date and time
    /// formats.
    /// </summary>
    public enum DateTimeFormat
    {
        Custom
    }

    /// <summary>
    /// A text box with the current value as text.
    /// </summary>
    public abstract class InputBase : ContentControl
    {
        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(InputBase),
            new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((InputBase)d).OnTextChanged((string)e.NewValue)));

        protected readonly TextBox textBox = new TextBox { VerticalContentAlignment = VerticalAlignment.Center };

        protected InputBase()
        {
            textBox.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Text") { Source = this, Mode = System.Windows.Data.BindingMode.TwoWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            textBox.LostFocus += (s, e) => OnEditEnded();
        }

        public string Text
        {
            get { return (string)GetValue(TextProperty); }
            set { SetValue(TextProperty, value); }
        }

        protected abstract void OnTextChanged(string text);

        protected abstract void OnEditEnded();
    }

    /// <summary>
    /// A value shown as text, stepped with the up/down buttons, the arrow keys or the mouse wheel and kept between Minimum and Maximum.
    /// </summary>
    public abstract class UpDownBase<T> : InputBase
    {
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(T), typeof(UpDownBase<T>),
            new FrameworkPropertyMetadata(default(T), FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((UpDownBase<T>)d).OnValueChanged((T)e.OldValue, (T)e.NewValue)));
        public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(T), typeof(UpDownBase<T>), new PropertyMetadata(default(T)));
        public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(T), typeof(UpDownBase<T>), new PropertyMetadata(default(T)));

        private bool isSyncing;

        public event RoutedPropertyChangedEventHandler<object> ValueChanged;

        protected UpDownBase()
        {
            var up = new RepeatButton { Content = "▲", FontSize = 6, Padding = new Thickness(2, 0, 2, 0), Focusable = false };
            var down = new RepeatButton { Content = "▼", FontSize = 6, Padding = new Thickness(2, 0, 2, 0), Focusable = false };
            up.Click += (s, e) => Step(1);
            down.Click += (s, e) => Step(-1);
            var buttons = new UniformGrid { Rows = 2, Columns = 1 };
            buttons.Children.Add(up);
            buttons.Children.Add(down);
            var panel = new DockPanel();
            DockPanel.SetDock(buttons, Dock.Right);
            panel.Children.Add(buttons);
            panel.Children.Add(textBox);
            Content = panel;
            textBox.PreviewKeyDown += (s, e) =>
            {
                if (e.Key == Key.Up || e.Key == Key.Down)
                {
                    Step(e.Key == Key.Up ? 1 : -1);
                    e.Handled = true;
                }
            };
            textBox.MouseWheel += (s, e) => Step(e.Delta > 0 ? 1 : -1);
        }

        public T Value
        {
            get { return (T)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public T Minimum
        {
            get { return (T)GetValue(MinimumProperty); }
            set { SetValue(MinimumProperty, value); }
        }

        public T Maximum
        {
            get { return (T)GetValue(MaximumProperty); }
            set { SetValue(MaximumProperty, value); }
        }

        /// <summary>Parses typed text; false when it is not a value.</summary>
        protected abstract bool TryParse(string text, out T value);

        protected abstract string FormatValue(T value);

        /// <summary>The value moved by the given number of steps, or null when there is no step.</summary>
        protected abstract T Add(T value, int steps);

        /// <summary>The value kept between Minimum and Maximum (an unset bound does not limit).</summary>
        private T Clamp(T value)
        {
            var comparer = System.Collections.Generic.Comparer<T>.Default;
            if (value == null)
            {
                return value;
            }
            if (Minimum != null && comparer.Compare(value, Minimum) < 0)
            {
                return Minimum;
            }
            if (Maximum != null && comparer.Compare(value, Maximum) > 0)
            {
                return Maximum;
            }
            return value;
        }

        private void Step(int steps)
        {
            if (IsEnabled)
            {
                Value = Clamp(Add(Value, steps));
            }
        }

        private void OnValueChanged(T oldValue, T newValue)
        {
            if (!isSyncing)
            {
                isSyncing = true;
                Text = FormatValue(newValue);
                isSyncing = false;
            }
            ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<object>(oldValue, newValue));
        }

        protected override void OnTextChanged(string text)
        {
            if (isSyncing)
            {
                return;
            }
            isSyncing = true;
            T value;
            if (string.IsNullOrWhiteSpace(text))
            {
                Value = default(T);
            }
            else if (TryParse(text, out value))
            {
                Value = value;
            }
            isSyncing = false;
        }

        /// <summary>
        /// When typing ends the value is limited and the text shows it in the current format.
        /// </summary>
        protected override void OnEditEnded()
        {
            Value = Clamp(Value);
            isSyncing = true;
            Text = FormatValue(Value);
            isSyncing = false;
        }
    }

    public abstract class NumericUpDown<T> : UpDownBase<T>
    {
        public static readonly DependencyProperty IncrementProperty = DependencyProperty.Register("Increment", typeof(T), typeof(NumericUpDown<T>), new PropertyMetadata(default(T)));
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register("FormatString", typeof(string), typeof(NumericUpDown<T>), new PropertyMetadata(""));

        public T Increment
        {
            get { return (T)GetValue(IncrementProperty); }
            set { SetValue(IncrementProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        /// <summary>The number in FormatString; an empty value gives an empty text.</summary>
        protected override string FormatValue(T value)
        {
            return value is IFormattable number ? number.ToString(FormatString, CultureInfo.CurrentCulture) : "";
        }
    }

    public class IntegerUpDown : NumericUpDown<int?>
    {
        public IntegerUpDown()
        {
            Increment = 1;
        }

        protected override bool TryParse(string text, out int? value)
        {
            int v;
            bool ok = int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out v);
            value = v;
            return ok;
        }

        protected override int? Add(int? value, int steps)
        {
            return (value ?? Minimum ?? 0) + (value.HasValue ? steps * (Increment ?? 1) : 0);
        }
    }

    public class DecimalUpDown : NumericUpDown<decimal?>
    {
        public DecimalUpDown()
        {
            Increment = 1m;
        }

        protected override bool TryParse(string text, out decimal? value)
        {
            decimal v;
            bool ok = decimal.TryParse(text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out v);
            value = v;
            return ok;
        }

        protected override decimal? Add(decimal? value, int steps)
        {
            return (value ?? Minimum ?? 0m) + (value.HasValue ? steps * (Increment ?? 1m) : 0m);
        }
    }

    /// <summary>
    /// A time of day; the buttons step it by one minute, and with Format Custom the text follows FormatString.
    /// </summary>
    public class TimePicker : UpDownBase<DateTime?>
    {
        /// <summary>
        /// Unlike the toolkit's TimePicker, which also opens a drop-down list of times, this one
        /// has only the text box and the step buttons.
        /// </summary>
        public static readonly DependencyProperty FormatProperty = DependencyProperty.Register("Format", typeof(DateTimeFormat), typeof(TimePicker), new PropertyMetadata(DateTimeFormat.Custom));
        public static readonly DependencyProperty FormatStringProperty = DependencyProperty.Register("FormatString", typeof(string), typeof(TimePicker), new PropertyMetadata("HH:mm"));

        public DateTimeFormat Format
        {
            get { return (DateTimeFormat)GetValue(FormatProperty); }
            set { SetValue(FormatProperty, value); }
        }

        public string FormatString
        {
            get { return (string)GetValue(FormatStringProperty); }
            set { SetValue(FormatStringProperty, value); }
        }

        protected override bool TryParse(string text, out DateTime? value)
        {
            DateTime v;
            bool ok = DateTime.TryParseExact(text.Trim(), FormatString, CultureInfo.CurrentCulture, DateTimeStyles.None, out v);
            value = v;
            return ok;
        }

        protected override string FormatValue(DateTime? value)
        {
            return value.HasValue ? value.Value.ToString(FormatString, CultureInfo.CurrentCulture) : "";
        }

        protected override DateTime? Add(DateTime? value, int steps)
        {
            return (value ?? DateTime.Today).AddMinutes(value.HasValue ? steps : 0);
        }
    }
}
