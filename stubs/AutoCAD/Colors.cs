/*
 * Stand-in of the host's colour type: a colour by layer, by block, by colour index (ACI) or a
 * true colour, with the name the host shows for it.
 */
using System;

namespace Autodesk.AutoCAD.Colors
{
    /// <summary>
    /// The host's enumeration also has ByPen, LayerOff and LayerFrozen; this stub declares only
    /// these six methods.
    /// </summary>
    public enum ColorMethod { ByLayer = 0xC0, ByBlock = 0xC1, ByColor = 0xC2, ByAci = 0xC3, Foreground = 0xC5, None = 0xC8 }

    public sealed class Color : IDisposable
    {
        static readonly string[] Names = { null, "red", "yellow", "green", "cyan", "blue", "magenta", "white" };

        Color(ColorMethod m, short index, byte r, byte g, byte b) { ColorMethod = m; _index = index; Red = r; Green = g; Blue = b; }

        readonly short _index;
        public ColorMethod ColorMethod { get; private set; }
        public byte Red { get; private set; }
        public byte Green { get; private set; }
        public byte Blue { get; private set; }
        public bool IsByLayer { get { return ColorMethod == ColorMethod.ByLayer; } }
        public bool IsByBlock { get { return ColorMethod == ColorMethod.ByBlock; } }
        public bool IsByAci { get { return ColorMethod == ColorMethod.ByAci; } }
        /// <summary>256 by layer, 0 by block, 1..255 by index; a true colour gives the nearest index by RGB.</summary>
        public short ColorIndex { get { return IsByLayer ? (short)256 : IsByBlock ? (short)0 : IsByAci ? _index : Nearest(Red, Green, Blue); } }

        static readonly double[][] Named = { null, new double[] { 255, 0, 0 }, new double[] { 255, 255, 0 }, new double[] { 0, 255, 0 },
            new double[] { 0, 255, 255 }, new double[] { 0, 0, 255 }, new double[] { 255, 0, 255 }, new double[] { 255, 255, 255 },
            new double[] { 128, 128, 128 }, new double[] { 192, 192, 192 } };

        /// <summary>The RGB of index 1..255: 1-9 the named ones and two greys; 10-249 24 hues 15° apart,
        /// ten to a hue (full and half saturation at five brightnesses); 250-255 greys up to white.</summary>
        static double[] Rgb(int i)
        {
            if (i < 10) return Named[i];
            if (i >= 250) { double g = 51 + (i - 250) * 40.8; return new[] { g, g, g }; }
            double h = (i / 10 - 1) * 15, v = 255 * new[] { 1, 0.8, 0.6, 0.5, 0.3 }[i % 10 / 2], lo = i % 2 == 0 ? 0 : v / 2, f = h % 60 / 60;
            double up = lo + (v - lo) * f, down = v - (v - lo) * f;
            switch ((int)(h / 60))
            {
                case 0: return new[] { v, up, lo };
                case 1: return new[] { down, v, lo };
                case 2: return new[] { lo, v, up };
                case 3: return new[] { lo, down, v };
                case 4: return new[] { up, lo, v };
                default: return new[] { v, lo, down };
            }
        }

        static short Nearest(byte r, byte g, byte b)
        {
            short best = 7; double d = double.MaxValue;
            for (short i = 1; i < 256; i++)
            {
                double[] c = Rgb(i); double e = (c[0] - r) * (c[0] - r) + (c[1] - g) * (c[1] - g) + (c[2] - b) * (c[2] - b);
                if (e < d) { d = e; best = i; }
            }
            return best;
        }

        public static Color FromColorIndex(ColorMethod m, short index)
        {
            if (m == ColorMethod.ByLayer || index == 256) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
            if (m == ColorMethod.ByBlock || index == 0) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
            if (index < 0 || index > 256) throw new ArgumentOutOfRangeException("index");
            return new Color(ColorMethod.ByAci, index, 0, 0, 0);
        }

        public static Color FromRgb(byte r, byte g, byte b) { return new Color(ColorMethod.ByColor, -1, r, g, b); }

        public string ColorNameForDisplay
        {
            get
            {
                if (IsByLayer) return "BYLAYER";
                if (IsByBlock) return "BYBLOCK";
                if (IsByAci) return _index < Names.Length ? Names[_index] : _index.ToString();
                return Red + "," + Green + "," + Blue;
            }
        }

        public override string ToString() { return ColorNameForDisplay; }
        public void Dispose() { }
    }
}
