/*
 * Stand-in for AutoCAD's colours (Autodesk.AutoCAD.Colors): ByLayer, ByBlock, index colours with
 * a plain approximation of the 255-colour palette, and true colours.
 */
using System;

namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    public sealed class Color : IDisposable
    {
        readonly System.Drawing.Color rgb;
        Color(ColorMethod method, short index, System.Drawing.Color rgb) { ColorMethod = method; ColorIndex = index; this.rgb = rgb; }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }

        public static Color FromRgb(byte red, byte green, byte blue)
        {
            var value = System.Drawing.Color.FromArgb(red, green, blue);
            return new Color(ColorMethod.ByColor, Nearest(value), value);
        }

        /// <summary>Index 256 is ByLayer and 0 is ByBlock, whatever method is named with them.</summary>
        public static Color FromColorIndex(ColorMethod method, short index)
        {
            if (method == ColorMethod.ByLayer || index == 256) return new Color(ColorMethod.ByLayer, 256, System.Drawing.Color.White);
            if (method == ColorMethod.ByBlock || index == 0) return new Color(ColorMethod.ByBlock, 0, System.Drawing.Color.White);
            if (index < 1 || index > 255) throw new ArgumentOutOfRangeException(nameof(index));
            return new Color(ColorMethod.ByAci, index, Palette(index));
        }

        public System.Drawing.Color ColorValue => rgb;

        /// <summary>
        /// 1 to 9 are the named colours; 10 to 249 run round the hue circle in steps of 15 degrees,
        /// ten shades a hue (odd ones paler, darker in pairs); 250 to 255 are greys.
        /// </summary>
        static System.Drawing.Color Palette(int index)
        {
            int[][] named = { new[] { 255, 0, 0 }, new[] { 255, 255, 0 }, new[] { 0, 255, 0 }, new[] { 0, 255, 255 }, new[] { 0, 0, 255 },
                new[] { 255, 0, 255 }, new[] { 255, 255, 255 }, new[] { 128, 128, 128 }, new[] { 192, 192, 192 } };
            if (index <= 9) return System.Drawing.Color.FromArgb(named[index - 1][0], named[index - 1][1], named[index - 1][2]);
            if (index >= 250) { int grey = 51 + (index - 250) * 204 / 5; return System.Drawing.Color.FromArgb(grey, grey, grey); }
            double hue = (index / 10 - 1) * 15.0, value = new[] { 1.0, 0.8, 0.6, 0.5, 0.3 }[index % 10 / 2], low = index % 2 == 1 ? value / 2 : 0;
            Func<double, int> channel = offset =>
            {
                double h = ((hue + offset) % 360 + 360) % 360;
                double weight = h < 60 ? 1 : h < 120 ? (120 - h) / 60 : h < 240 ? 0 : h < 300 ? (h - 240) / 60 : 1;
                return (int)Math.Round(255 * (low + (value - low) * weight));
            };
            return System.Drawing.Color.FromArgb(channel(0), channel(-120), channel(120));
        }

        static short Nearest(System.Drawing.Color value)
        {
            short best = 1; int distance = int.MaxValue;
            for (short i = 1; i <= 255; i++)
            {
                var c = Palette(i);
                int d = (c.R - value.R) * (c.R - value.R) + (c.G - value.G) * (c.G - value.G) + (c.B - value.B) * (c.B - value.B);
                if (d < distance) { distance = d; best = i; }
            }
            return best;
        }

        public override string ToString() => ColorMethod == ColorMethod.ByLayer ? "BYLAYER" : ColorMethod == ColorMethod.ByBlock ? "BYBLOCK"
            : ColorMethod == ColorMethod.ByColor ? rgb.R + "," + rgb.G + "," + rgb.B : ColorIndex.ToString();

        public void Dispose() { }
    }
}
