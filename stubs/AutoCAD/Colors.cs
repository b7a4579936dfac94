/*
 * Stand-in of the host's colour type: a colour by layer, by block, by colour index (ACI) or a
 * true colour, with the name the host shows for it.
 */
using System;

namespace Autodesk.AutoCAD.Colors
{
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
        /// <summary>256 by layer, 0 by block, 1..255 by index; a true colour has no index (-1).</summary>
        public short ColorIndex { get { return IsByLayer ? (short)256 : IsByBlock ? (short)0 : IsByAci ? _index : (short)-1; } }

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
