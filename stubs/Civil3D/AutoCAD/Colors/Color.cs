// Stand-in for the Civil 3D / AutoCAD .NET API: an entity or layer colour (index, RGB, by layer / by block).
namespace Autodesk.AutoCAD.Colors;

/// <summary>A colour given by index (ACI 1..255), RGB, ByLayer (index 256) or ByBlock (index 0).</summary>
public sealed class Color : IEquatable<Color>
{
    private readonly byte _r, _g, _b;

    public Color() : this(ColorMethod.ByLayer, 256, 0, 0, 0) { }

    private Color(ColorMethod method, short index, byte r, byte g, byte b)
    {
        ColorMethod = method; ColorIndex = index; _r = r; _g = g; _b = b;
    }

    public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex)
    {
        if (colorMethod == ColorMethod.ByBlock) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
        if (colorMethod == ColorMethod.ByLayer || colorIndex == 256) return new Color(ColorMethod.ByLayer, 256, 0, 0, 0);
        if (colorIndex == 0) return new Color(ColorMethod.ByBlock, 0, 0, 0, 0);
        if (colorIndex < 0 || colorIndex > 256) throw new ArgumentOutOfRangeException(nameof(colorIndex));
        var (r, g, b) = AciToRgb(colorIndex);
        return new Color(ColorMethod.ByAci, colorIndex, r, g, b);
    }

    public static Color FromRgb(byte red, byte green, byte blue) => new(ColorMethod.ByColor, NearestAci(red, green, blue), red, green, blue);

    public ColorMethod ColorMethod { get; }
    /// <summary>The ACI index: 256 = ByLayer, 0 = ByBlock, nearest index for RGB colours.</summary>
    public short ColorIndex { get; }
    public bool IsByLayer => ColorMethod == ColorMethod.ByLayer;
    public System.Drawing.Color ColorValue => System.Drawing.Color.FromArgb(_r, _g, _b);

    public bool Equals(Color? other) => other is not null && other.ColorMethod == ColorMethod && other.ColorIndex == ColorIndex
        && (ColorMethod != ColorMethod.ByColor || (other._r == _r && other._g == _g && other._b == _b));
    public override bool Equals(object? obj) => Equals(obj as Color);
    public override int GetHashCode() => HashCode.Combine(ColorMethod, ColorIndex, _r, _g, _b);

    public override string ToString() => ColorMethod switch
    {
        ColorMethod.ByLayer => "BYLAYER",
        ColorMethod.ByBlock => "BYBLOCK",
        ColorMethod.ByColor => $"{_r},{_g},{_b}",
        _ => ColorIndex.ToString(),
    };

    /// <summary>Approximate RGB of an ACI index (exact for 1..9 and the grey ramp).</summary>
    internal static (byte R, byte G, byte B) AciToRgb(short index)
    {
        switch (index)
        {
            case 1: return (255, 0, 0);
            case 2: return (255, 255, 0);
            case 3: return (0, 255, 0);
            case 4: return (0, 255, 255);
            case 5: return (0, 0, 255);
            case 6: return (255, 0, 255);
            case 7: return (255, 255, 255);
            case 8: return (128, 128, 128);
            case 9: return (192, 192, 192);
        }
        if (index >= 250) { byte v = (byte)(51 + (index - 250) * 40.8); return (v, v, v); }
        if (index < 10) return (0, 0, 0);
        // Indexes 10 to 249 are worked out from a hue and a shade, so their RGB is only close to
        // AutoCAD's fixed ACI palette. NearestAci searches these approximate colours, so it can
        // pick a different index for an RGB colour than AutoCAD would.
        double hue = (index / 10 - 1) * 15.0;
        int shade = index % 10;
        double value = (shade / 2) switch { 0 => 1.0, 1 => 0.65, 2 => 0.5, 3 => 0.3, _ => 0.15 };
        double sat = shade % 2 == 0 ? 1.0 : 0.5;
        return HsvToRgb(hue, sat, value);
    }

    private static (byte, byte, byte) HsvToRgb(double h, double s, double v)
    {
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        (double r, double g, double b) = (h / 60) switch
        {
            < 1 => (c, x, 0.0), < 2 => (x, c, 0.0), < 3 => (0.0, c, x),
            < 4 => (0.0, x, c), < 5 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        return ((byte)Math.Round((r + m) * 255), (byte)Math.Round((g + m) * 255), (byte)Math.Round((b + m) * 255));
    }

    private static short NearestAci(byte r, byte g, byte b)
    {
        short best = 7; int bestD = int.MaxValue;
        for (short i = 1; i < 256; i++)
        {
            var (ar, ag, ab) = AciToRgb(i);
            int d = (ar - r) * (ar - r) + (ag - g) * (ag - g) + (ab - b) * (ab - b);
            if (d < bestD) { bestD = d; best = i; }
        }
        return best;
    }
}
