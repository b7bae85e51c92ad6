// Stand-in for the Cairo graphics bindings the game ships: plain objects whose drawing calls draw nothing.
namespace Cairo
{
    public enum FontWeight { Bold }
    public enum FontSlant { Normal, Italic }

    public struct TextExtents
    {
        public double XBearing, YBearing, Width, Height;
    }

    public class ImageSurface : IDisposable
    {
        public void Dispose() { }
    }

    /// <summary>A drawing context; it keeps the font size so that text extents have a plain size.</summary>
    public class Context : IDisposable
    {
        private double fontSize = 12;
        public double LineWidth { get; set; }
        public void SetSourceRGBA(double r, double g, double b, double a) { }
        public void Rectangle(double x, double y, double width, double height) { }
        public void MoveTo(double x, double y) { }
        public void LineTo(double x, double y) { }
        public void ClosePath() { }
        public void Fill() { }
        public void Stroke() { }
        public void SelectFontFace(string family, FontSlant slant, FontWeight weight) { }
        public void SetFontSize(double size) => fontSize = size;
        public TextExtents TextExtents(string text) => new TextExtents { Width = text.Length * fontSize / 2, Height = fontSize };
        public void ShowText(string text) { }
        public void Dispose() { }
    }
}
