// Stand-in for Silverlight's elements and controls: property holders that raise the events their
// own calls imply, XAML views loaded through Mono's System.Xaml (the component as root instance,
// its events wired and its names kept), storyboards that set their animations' end values on the
// dispatcher's clock, a two-way binding between two named elements. Mouse and Click are the host
// side: what the person does with the pointer.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Xaml;

namespace System.Windows
{
    public enum Visibility { Visible, Collapsed }
    public enum VerticalAlignment { Top, Center, Bottom, Stretch }
    public enum GridUnitType { Auto, Pixel, Star }

    public struct Point
    {
        public Point(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; }
    }

    class NumbersConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);
        protected static double[] Numbers(object value) => ((string)value).Split(',').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    }

    [TypeConverter(typeof(ThicknessConverter))]
    public struct Thickness
    {
        public Thickness(double uniformLength) : this(uniformLength, uniformLength, uniformLength, uniformLength) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    class ThicknessConverter : NumbersConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var n = Numbers(value);
            // Two numbers, which Silverlight reads as left-and-right and top-and-bottom, index
            // past the array here and throw.
            return n.Length == 1 ? new Thickness(n[0]) : new Thickness(n[0], n[1], n[2], n[3]);
        }
    }

    [TypeConverter(typeof(CornerRadiusConverter))]
    public struct CornerRadius
    {
        public CornerRadius(double uniformRadius) { TopLeft = TopRight = BottomRight = BottomLeft = uniformRadius; }
        public double TopLeft { get; set; }
        public double TopRight { get; set; }
        public double BottomRight { get; set; }
        public double BottomLeft { get; set; }
    }

    class CornerRadiusConverter : NumbersConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value) => new CornerRadius(Numbers(value)[0]);
    }

    [TypeConverter(typeof(GridLengthConverter))]
    public struct GridLength
    {
        public GridLength(double pixels) : this(pixels, GridUnitType.Pixel) { }
        public GridLength(double value, GridUnitType type) { Value = value; GridUnitType = type; }
        public double Value { get; }
        public GridUnitType GridUnitType { get; }
    }

    class GridLengthConverter : NumbersConverter
    {
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            var s = (string)value;
            if (s == "Auto") return new GridLength(1, GridUnitType.Auto);
            if (s.EndsWith("*")) return new GridLength(s == "*" ? 1 : Numbers(s.TrimEnd('*'))[0], GridUnitType.Star);
            return new GridLength(Numbers(s)[0]);
        }
    }

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public ExceptionRoutedEventArgs(Exception errorException) { ErrorException = errorException; }
        public Exception ErrorException { get; }
    }

    /// <summary>Holds what Silverlight keeps as attached properties (Grid.Row, Canvas.Top, Storyboard.TargetName ...).</summary>
    public class DependencyObject
    {
        internal readonly Dictionary<string, object> Attached = new Dictionary<string, object>();
        internal T Get<T>(string name) => Attached.TryGetValue(name, out object v) ? (T)v : default(T);
    }

    public class UIElement : DependencyObject
    {
        public Visibility Visibility { get; set; }
        public double Opacity { get; set; } = 1;
        public Transform RenderTransform { get; set; }
        public Media.Effects.Effect Effect { get; set; }

        public event MouseEventHandler MouseEnter;
        public event MouseEventHandler MouseLeave;
        public event MouseEventHandler MouseMove;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;

        protected virtual void OnMouseLeftButtonDown(MouseButtonEventArgs e) => MouseLeftButtonDown?.Invoke(this, e);
        protected virtual void OnMouseLeftButtonUp(MouseButtonEventArgs e) => MouseLeftButtonUp?.Invoke(this, e);

        /// <summary>Host side: the pointer enters, moves over, presses on, is released over or leaves the element.</summary>
        public void Mouse(string action, double x = 0, double y = 0)
        {
            // Each action raises its event on this element only. Unlike Silverlight, MouseMove and
            // the button events don't bubble to parent elements here. An unknown action raises
            // nothing.
            var e = new MouseButtonEventArgs { OriginalSource = this, Position = new Point(x, y) };
            switch (action)
            {
                case "Enter": MouseEnter?.Invoke(this, e); break;
                case "Move": MouseMove?.Invoke(this, e); break;
                case "Down": OnMouseLeftButtonDown(e); break;
                case "Up": OnMouseLeftButtonUp(e); break;
                case "Leave": MouseLeave?.Invoke(this, e); break;
            }
        }
    }

    public class FrameworkElement : UIElement
    {
        internal INameScope NameScope;
        public string Name { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        /// <summary>
        /// ActualWidth and ActualHeight only echo Width and Height, or give 0 when these are unset,
        /// because no layout pass runs. Silverlight measures the element, so a stretched or
        /// Star-sized element with no Width reads 0 here.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public Thickness Margin { get; set; }
        public object Tag { get; set; }
        public Cursor Cursor { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        /// <summary>
        /// Xaml.Load gives a name scope only to the root component, so FindName on any other
        /// element returns null here. Silverlight searches the name scope the element belongs to.
        /// </summary>
        public object FindName(string name) => NameScope?.FindName(name);
    }
}

namespace System.Windows.Input
{
    public class Cursor { }

    public static class Cursors
    {
        public static Cursor Arrow { get; } = new Cursor();
    }

    public class MouseEventArgs : RoutedEventArgs
    {
        internal Point Position;
        /// <summary>
        /// The relativeTo argument is ignored, and the point is the one passed to Mouse.
        /// Silverlight gives the position relative to the element passed.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => Position;
    }

    public class MouseButtonEventArgs : MouseEventArgs { }

    public delegate void MouseEventHandler(object sender, MouseEventArgs e);
    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public static class FocusManager
    {
        internal static object Focused;
        public static object GetFocusedElement() => Focused;
    }
}

namespace System.Windows.Controls
{
    public class Control : FrameworkElement
    {
        public bool IsEnabled { get; set; } = true;
        public Thickness Padding { get; set; }

        public bool Focus()
        {
            // Focus always succeeds and returns true here, even for a disabled or collapsed
            // control. Silverlight's Focus returns false for such a control and leaves focus where
            // it was.
            FocusManager.Focused = this;
            return true;
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        public object Content { get; set; }
    }

    public class UserControl : ContentControl { }

    public class Button : Primitives.ButtonBase { }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public List<UIElement> Children { get; } = new List<UIElement>();
    }

    public class ColumnDefinition { public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star); }
    public class RowDefinition { public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star); }

    public class Grid : Panel
    {
        public List<ColumnDefinition> ColumnDefinitions { get; } = new List<ColumnDefinition>();
        public List<RowDefinition> RowDefinitions { get; } = new List<RowDefinition>();
        public static void SetRow(UIElement element, int value) => element.Attached["Row"] = value;
        public static int GetRow(UIElement element) => element.Get<int>("Row");
        public static void SetColumn(UIElement element, int value) => element.Attached["Column"] = value;
        public static int GetColumn(UIElement element) => element.Get<int>("Column");
    }

    public class Canvas : Panel
    {
        public static void SetTop(UIElement element, double length) => element.Attached["Top"] = length;
        public static double GetTop(UIElement element) => element.Get<double>("Top");
        public static void SetLeft(UIElement element, double length) => element.Attached["Left"] = length;
        public static double GetLeft(UIElement element) => element.Get<double>("Left");
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        public UIElement Child { get; set; }
        public Thickness Padding { get; set; }
        public CornerRadius CornerRadius { get; set; }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public double FontSize { get; set; } = 11;
    }

    public class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
    }

    public class ProgressBar : Primitives.RangeBase
    {
        public bool IsIndeterminate { get; set; }
    }

    public class Slider : Primitives.RangeBase { }

    public class WebBrowser : FrameworkElement
    {
        Uri source;
        public event EventHandler<Navigation.NavigationEventArgs> LoadCompleted;

        /// <summary>Navigating raises LoadCompleted on the dispatcher's next turn.</summary>
        public Uri Source
        {
            get => source;
            set
            {
                source = value;
                Threading.Dispatcher.Main.BeginInvoke(() => LoadCompleted?.Invoke(this, new Navigation.NavigationEventArgs { Uri = value }));
            }
        }
    }

    /// <summary>Loads a component's XAML, an embedded resource of its assembly, with the component as the root object.</summary>
    static class Xaml
    {
        internal static void Load(object component, string resource)
        {
            var assembly = component.GetType().Assembly;
            var context = new Schema(new[] { typeof(Xaml).Assembly, assembly });
            var bindings = new List<Data.BindingExtension>();
            var settings = new XamlObjectWriterSettings { RootObjectInstance = component };
            settings.XamlSetValueHandler = (element, e) =>
            {
                if (!(e.Value is Data.BindingExtension binding)) return;
                binding.Target(element, e.Member.Name);
                bindings.Add(binding);
                e.Handled = true;
            };
            var writer = new XamlObjectWriter(context, settings);
            using (var stream = assembly.GetManifestResourceStream(resource))
            using (var reader = new XamlXmlReader(Xml.XmlReader.Create(stream), context, new XamlXmlReaderSettings { LocalAssembly = assembly }))
                XamlServices.Transform(reader, writer);
            if (component is FrameworkElement root)
            {
                root.NameScope = writer.RootNameScope;
                foreach (var storyboard in root.Resources.Values.OfType<Storyboard>()) storyboard.NameScope = writer.RootNameScope;
                bindings.ForEach(b => b.Connect(writer.RootNameScope));
            }
        }

        /// <summary>Types of the stand-in and the component's assembly; clr-namespace types are found by the assembly's short name.</summary>
        class Schema : XamlSchemaContext
        {
            public Schema(IEnumerable<Reflection.Assembly> assemblies) : base(assemblies) { }

            protected override XamlType GetXamlType(string xamlNamespace, string name, params XamlType[] typeArguments)
            {
                var clr = Text.RegularExpressions.Regex.Match(xamlNamespace, "^clr-namespace:(.*);assembly=(.*)$");
                Type type = clr.Success ? ReferenceAssemblies.First(a => a.GetName().Name == clr.Groups[2].Value).GetType(clr.Groups[1].Value + "." + name) : null;
                return type != null ? GetXamlType(type) : base.GetXamlType(xamlNamespace, name, typeArguments);
            }
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;
        /// <summary>
        /// Click is raised even when IsEnabled is false. Silverlight raises no Click for a disabled
        /// button.
        /// </summary>
        protected virtual void OnClick() => Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        /// <summary>Host side: the person clicks the button.</summary>
        public void PerformClick() => OnClick();
    }

    public class ToggleButton : ButtonBase
    {
        bool? isChecked = false;
        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;

        public bool? IsChecked
        {
            get => isChecked;
            set
            {
                // Setting null raises Unchecked here, whereas Silverlight raises Indeterminate for
                // a null IsChecked.
                if (isChecked == value) return;
                isChecked = value;
                (value == true ? Checked : Unchecked)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        protected override void OnClick()
        {
            IsChecked = IsChecked != true;
            base.OnClick();
        }
    }

    public class RangeBase : Control
    {
        double value;
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        public event EventHandler ValueChanged;

        public double Value
        {
            get => value;
            set
            {
                // Value isn't coerced into Minimum..Maximum: Value = 5 with Maximum 1 keeps 5,
                // where Silverlight would coerce it to 1.
                if (this.value == value) return;
                this.value = value;
                ValueChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace System.Windows.Data
{
    /// <summary>
    /// {Binding Path, ElementName=..., Mode=TwoWay} between two properties of named elements: the
    /// target takes the source's value when the view is loaded, and a RangeBase target writes its
    /// value back to the source as it changes. Named with the Extension suffix that Mono's System.Xaml
    /// expects of a markup extension; XAML writes it {Binding ...}.
    /// </summary>
    public class BindingExtension : MarkupExtension
    {
        object target;
        string property;

        public BindingExtension() { }
        public string Path { get; set; }
        public string ElementName { get; set; }
        public string Mode { get; set; }

        /// <summary>The loader takes the binding itself, with the element and property it is written on.</summary>
        public override object ProvideValue(IServiceProvider serviceProvider) => this;

        internal void Target(object element, string name)
        {
            target = element;
            property = name;
        }

        internal void Connect(INameScope scope)
        {
            object source = scope.FindName(ElementName);
            var from = source.GetType().GetProperty(Path);
            // The target takes the source's value once, when the view loads, and later changes of
            // the source never reach it in either mode. Only a RangeBase target writes back. A
            // Silverlight binding follows the source's change notifications.
            target.GetType().GetProperty(property).SetValue(target, from.GetValue(source));
            if (Mode == "TwoWay" && target is Controls.Primitives.RangeBase range)
                range.ValueChanged += (s, e) => from.SetValue(source, range.Value);
        }
    }
}

namespace System.Windows.Media
{
    public class Transform : DependencyObject { }
    public class ScaleTransform : Transform { public double ScaleX { get; set; } = 1; public double ScaleY { get; set; } = 1; }
    public class TranslateTransform : Transform { public double X { get; set; } public double Y { get; set; } }
    public class ImageSource : DependencyObject { }

    [TypeConverter(typeof(ColorConverter))]
    public struct Color
    {
        public byte A, R, G, B;
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new Color { A = a, R = r, G = g, B = b };
        public override string ToString() => "#" + A.ToString("X2") + R.ToString("X2") + G.ToString("X2") + B.ToString("X2");
    }

    class ColorConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext context, Type sourceType) => sourceType == typeof(string);
        public override object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, object value)
        {
            // The digits are always read as AARRGGBB. With six digits, #FF0000 becomes 0x00FF0000,
            // giving A 0 and R 255, a transparent red, where Silverlight makes #RRGGBB opaque. A
            // named colour such as Red throws here, although Silverlight accepts it.
            uint argb = Convert.ToUInt32(((string)value).TrimStart('#'), 16);
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }
    }

    public class Brush : DependencyObject { public Transform Transform { get; set; } }
    public class SolidColorBrush : Brush { public Color Color { get; set; } }
}

namespace System.Windows.Shapes
{
    public class Rectangle : FrameworkElement { public Media.Brush Fill { get; set; } }
}

namespace System.Windows.Media.Effects
{
    public class Effect : DependencyObject { }
    public class BlurEffect : Effect { }
}

namespace System.Windows.Media.Imaging
{
    public class BitmapImage : ImageSource
    {
        public BitmapImage(Uri uriSource) { UriSource = uriSource; }
        public Uri UriSource { get; }
    }
}

namespace System.Windows.Navigation
{
    public class NavigationEventArgs : EventArgs { public Uri Uri { get; internal set; } }
}

namespace System.Windows.Media.Animation
{
    public class Timeline : DependencyObject
    {
        public TimeSpan BeginTime { get; set; }
    }

    /// <summary>Sets the target property to To once the animation's time has passed.</summary>
    public class DoubleAnimation : Timeline
    {
        public double To { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public class DiscreteObjectKeyFrame
    {
        public TimeSpan KeyTime { get; set; }
        public object Value { get; set; }
    }

    [ContentProperty("KeyFrames")]
    public class ObjectAnimationUsingKeyFrames : Timeline
    {
        public List<DiscreteObjectKeyFrame> KeyFrames { get; } = new List<DiscreteObjectKeyFrame>();
    }

    [ContentProperty("Children")]
    public class Storyboard : Timeline
    {
        readonly List<Threading.DispatcherTimer> running = new List<Threading.DispatcherTimer>();
        internal INameScope NameScope;
        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTargetName(Timeline element, string name) => element.Attached["TargetName"] = name;
        public static string GetTargetName(Timeline element) => element.Get<string>("TargetName");
        public static void SetTargetProperty(Timeline element, string path) => element.Attached["TargetProperty"] = path;
        public static string GetTargetProperty(Timeline element) => element.Get<string>("TargetProperty");

        public void Begin()
        {
            Stop();
            foreach (var child in Children)
            {
                object target = NameScope.FindName(GetTargetName(child));
                var property = target.GetType().GetProperty(GetTargetProperty(child));
                if (child is DoubleAnimation d) At(d.BeginTime + d.Duration, () => property.SetValue(target, d.To));
                if (child is ObjectAnimationUsingKeyFrames o)
                    foreach (var frame in o.KeyFrames)
                        At(o.BeginTime + frame.KeyTime, () => property.SetValue(target, frame.Value is string s && property.PropertyType.IsEnum ? Enum.Parse(property.PropertyType, s) : frame.Value));
            }
        }

        public void Stop()
        {
            foreach (var timer in running) timer.Stop();
            running.Clear();
        }

        void At(TimeSpan time, Action apply)
        {
            if (time <= TimeSpan.Zero)
            {
                apply();
                return;
            }
            running.Add(Threading.DispatcherTimer.Once(time, apply));
        }
    }
}
