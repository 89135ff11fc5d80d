// Stand-in for the NinjaTrader 8 platform, the host that loads the indicator, which is not on these
// machines and is not rebuilt. It holds only the members that src/SyvaTro.cs calls, written from those
// calls, and the platform's side that puts an indicator on a chart: its dialog, its bars and the
// drawings it keeps.
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Windows;
using NinjaTrader.Data;
using NinjaTrader.Gui;
using NinjaTrader.Gui.Tools;
using NinjaTrader.NinjaScript.DrawingTools;
using NinjaTrader.NinjaScript.Indicators;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;

// Named only by using directives in src/SyvaTro.cs.
namespace NinjaTrader.Cbi { }
namespace NinjaTrader.Core.FloatingPoint { }
namespace NinjaTrader.Gui.Chart { }
namespace NinjaTrader.Custom { }

namespace NinjaTrader.Gui
{
    public enum DashStyleHelper { Dash, DashDot }
}

namespace NinjaTrader.Gui.Tools
{
    public class SimpleFont
    {
        public SimpleFont(string family, double size) { Family = family; Size = size; }

        public string Family { get; }
        public double Size { get; }
    }
}

namespace NinjaTrader.Data
{
    public enum BarsPeriodType { Tick, Second, Minute, Day, Week, Month }

    public class BarsPeriod
    {
        public BarsPeriodType BarsPeriodType { get; set; }
        public int Value { get; set; }
    }

    public class Bars
    {
        private readonly List<DateTime> times;

        internal Bars(List<DateTime> times) { this.times = times; }

        // The index of the first bar at or after time, kept inside the loaded bars.
        public int GetBar(DateTime time)
        {
            int index = times.FindIndex(t => t >= time);
            return index < 0 ? times.Count - 1 : index;
        }
    }
}

namespace NinjaTrader.NinjaScript
{
    public enum State { SetDefaults, DataLoaded, Terminated }

    public enum Calculate { OnBarClose }

    [AttributeUsage(AttributeTargets.Property)]
    public class NinjaScriptPropertyAttribute : Attribute { }

    // Values of one bar each, read by bars ago: [0] is the current bar.
    public class Series<T>
    {
        internal readonly List<T> Values = new List<T>();

        public T this[int barsAgo] { get { return Values[Values.Count - 1 - barsAgo]; } }
    }
}

namespace NinjaTrader.NinjaScript.DrawingTools
{
    // One drawing on the chart, anchored at bar times and prices. A text has one anchor.
    public class DrawObject
    {
        public string Kind;
        public string Tag;
        public DateTime StartTime;
        public DateTime EndTime;
        public double StartY;
        public double EndY;
        public Brush Brush;
        public Brush AreaBrush;
        public int AreaOpacity;
        public DashStyleHelper? DashStyle;
        public int Width;
        public string Text;
        public SimpleFont Font;
        public TextAlignment? Alignment;

        public override string ToString()
        {
            string text = string.Create(CultureInfo.InvariantCulture, $"{Kind} {Tag} {StartTime:yyyy-MM-dd HH:mm} -> {EndTime:yyyy-MM-dd HH:mm} {StartY} -> {EndY} {Brush.Name} opacity {Brush.Opacity}");
            if (Kind == "Rectangle") return text + " fill " + AreaBrush.Name + " " + AreaOpacity + "%";
            if (Kind == "Line") return text + " " + DashStyle + " width " + Width;
            return string.Create(CultureInfo.InvariantCulture, $"{text} \"{Text}\" size {Font.Size} {Alignment}");
        }
    }

    // Each call keeps one drawing under its tag on the indicator, replacing the one of that tag.
    public static class Draw
    {
        public static void Rectangle(Indicator owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, Brush areaBrush, int areaOpacity)
        {
            owner.DrawObjects[tag] = new DrawObject { Kind = "Rectangle", Tag = tag, StartTime = owner.Time[startBarsAgo], EndTime = owner.Time[endBarsAgo], StartY = startY, EndY = endY, Brush = brush, AreaBrush = areaBrush, AreaOpacity = areaOpacity };
        }

        public static void Line(Indicator owner, string tag, bool isAutoScale, int startBarsAgo, double startY, int endBarsAgo, double endY, Brush brush, DashStyleHelper dashStyle, int width)
        {
            owner.DrawObjects[tag] = new DrawObject { Kind = "Line", Tag = tag, StartTime = owner.Time[startBarsAgo], EndTime = owner.Time[endBarsAgo], StartY = startY, EndY = endY, Brush = brush, DashStyle = dashStyle, Width = width };
        }

        public static void Text(Indicator owner, string tag, bool isAutoScale, string text, int barsAgo, double y, int yPixelOffset, Brush textBrush, SimpleFont font, TextAlignment alignment, Brush outlineBrush, Brush areaBrush, int areaOpacity)
        {
            owner.DrawObjects[tag] = new DrawObject { Kind = "Text", Tag = tag, StartTime = owner.Time[barsAgo], EndTime = owner.Time[barsAgo], StartY = y, EndY = y, Brush = textBrush, AreaBrush = areaBrush, AreaOpacity = areaOpacity, Text = text, Font = font, Alignment = alignment };
        }
    }
}

namespace NinjaTrader.NinjaScript.Indicators
{
    public abstract class Indicator
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public Calculate Calculate { get; set; }
        public bool IsOverlay { get; set; }
        public bool DrawOnPricePanel { get; set; }
        public bool DisplayInDataBox { get; set; }
        public bool PaintPriceMarkers { get; set; }
        public bool IsSuspendedWhileInactive { get; set; }

        public State State { get; private set; }
        public BarsPeriod BarsPeriod { get; private set; }
        public double TickSize { get; private set; }
        public int BarsInProgress { get; private set; }
        public int CurrentBar { get; private set; }
        public Bars Bars { get; private set; }
        public Series<DateTime> Time { get; private set; }
        public Series<double> Open { get; private set; }
        public Series<double> High { get; private set; }
        public Series<double> Low { get; private set; }
        public Series<double> Close { get; private set; }

        // Everything the indicator has drawn, in tag order.
        public SortedDictionary<string, DrawObject> DrawObjects { get; } = new SortedDictionary<string, DrawObject>(StringComparer.Ordinal);

        public void RemoveDrawObject(string tag) { DrawObjects.Remove(tag); }

        protected virtual void OnStateChange() { }

        protected virtual void OnBarUpdate() { }

        // The platform's side, in its order: SetState(SetDefaults), SetProperty for each setting,
        // Load with the chart's period and the instrument's tick size, AddBar for each closed bar,
        // SetState(Terminated).
        public void SetState(State state)
        {
            State = state;
            OnStateChange();
        }

        // The indicator dialog: a public property set from its text, refused with its name when it is
        // no settable property or the value is outside its [Range].
        public void SetProperty(string name, string text)
        {
            PropertyInfo p = GetType().GetProperty(name);
            if (p == null || !p.CanWrite) throw new ArgumentException(name + ": no such property");
            object value;
            try
            {
                if (p.PropertyType == typeof(Brush)) value = typeof(Brushes).GetProperty(text)?.GetValue(null) ?? throw new FormatException("no brush " + text);
                else if (p.PropertyType.IsEnum) value = Enum.Parse(p.PropertyType, text);
                else value = Convert.ChangeType(text, p.PropertyType, CultureInfo.InvariantCulture);
                Validator.ValidateProperty(value, new ValidationContext(this) { MemberName = name });
            }
            catch (Exception ex) { throw new ArgumentException(name + ": " + ex.Message); }
            p.SetValue(this, value);
        }

        // A new chart, or a reload: its bars and drawings start empty.
        public void Load(BarsPeriod period, double tickSize)
        {
            BarsPeriod = period;
            TickSize = tickSize;
            Time = new Series<DateTime>();
            Open = new Series<double>();
            High = new Series<double>();
            Low = new Series<double>();
            Close = new Series<double>();
            Bars = new Bars(Time.Values);
            CurrentBar = -1;
            DrawObjects.Clear();
            SetState(State.DataLoaded);
        }

        // One closed bar of the chart, time being its closing time (Calculate.OnBarClose).
        public void AddBar(DateTime time, double open, double high, double low, double close)
        {
            Time.Values.Add(time);
            Open.Values.Add(open);
            High.Values.Add(high);
            Low.Values.Add(low);
            Close.Values.Add(close);
            CurrentBar++;
            BarsInProgress = 0;
            OnBarUpdate();
        }
    }
}
