// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Colors): ACI and true colours. AutoCAD cannot run
// here; this is not Autodesk's code.
namespace Autodesk.AutoCAD.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195, ByPen = 196, Foreground = 197, None = 200 }

    public sealed class Color
    {
        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        Color(ColorMethod m, short aci, byte r, byte g, byte b) { ColorMethod = m; ColorIndex = aci; Red = r; Green = g; Blue = b; }
        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);
        public static Color FromColorIndex(ColorMethod method, short index) =>
            method == ColorMethod.ByLayer || index == 256 ? new Color(ColorMethod.ByLayer, 256, 0, 0, 0)
          : method == ColorMethod.ByBlock || index == 0 ? new Color(ColorMethod.ByBlock, 0, 0, 0, 0)
          : new Color(ColorMethod.ByAci, index, 0, 0, 0);
        /// <summary>"256" ByLayer, "0" ByBlock, "1".."255" ACI, "r:g:b" true colour.</summary>
        internal string Code => ColorMethod == ColorMethod.ByColor ? $"{Red}:{Green}:{Blue}" : ColorIndex.ToString();
        internal static Color FromCode(string s)
        {
            var p = s.Split(':');
            return p.Length == 3 ? FromRgb(byte.Parse(p[0]), byte.Parse(p[1]), byte.Parse(p[2]))
                                 : FromColorIndex(ColorMethod.ByAci, short.Parse(s));
        }
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? $"{Red},{Green},{Blue}"
            : ColorIndex == 256 ? "BYLAYER" : ColorIndex == 0 ? "BYBLOCK" : ColorIndex.ToString();
        public override bool Equals(object o) => o is Color c && c.Code == Code;
        public override int GetHashCode() => Code.GetHashCode();
    }

}
