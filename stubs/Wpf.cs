// Stand-in for the WPF brush and text types that the NinjaTrader 8 platform hands to indicators;
// this runtime has no WPF. Only what src/SyvaTro.cs and the platform's stand-in use.
namespace System.Windows
{
    public enum TextAlignment { Left, Right, Center }
}

namespace System.Windows.Media
{
    public class Brush
    {
        private double opacity = 1;
        private bool frozen;

        public Brush(string name) { Name = name; }

        public string Name { get; }

        // A frozen brush, such as one of Brushes, can no longer change.
        public double Opacity
        {
            get { return opacity; }
            set
            {
                if (frozen) throw new InvalidOperationException("The brush " + Name + " is frozen.");
                opacity = value;
            }
        }

        public Brush Clone() { return new Brush(Name) { opacity = opacity }; }

        public void Freeze() { frozen = true; }
    }

    public static class Brushes
    {
        public static Brush LimeGreen { get; } = Frozen("LimeGreen");
        public static Brush Red { get; } = Frozen("Red");
        public static Brush DodgerBlue { get; } = Frozen("DodgerBlue");
        public static Brush OrangeRed { get; } = Frozen("OrangeRed");
        public static Brush Gold { get; } = Frozen("Gold");
        public static Brush Transparent { get; } = Frozen("Transparent");

        private static Brush Frozen(string name)
        {
            Brush b = new Brush(name);
            b.Freeze();
            return b;
        }
    }
}
