// Stand-in for Office core shape formatting (office.dll, Microsoft.Office.Core: FillFormat, LineFormat, ColorFormat,
// ShadowFormat, TextFrame2) as the chart code of the UI part sets it; the values are kept, nothing is drawn.
namespace Microsoft.Office.Core
{
    public partial class ColorFormat
    {
        /// <summary>The colour as Office's BGR integer (ColorTranslator.ToOle).</summary>
        public int RGB { get; set; }
    }

    public partial class FillFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public ColorFormat BackColor { get; } = new ColorFormat();
        public float Transparency { get; set; }
        public MsoGradientStyle? GradientStyle { get; private set; }

        public void Solid() { GradientStyle = null; Visible = MsoTriState.msoTrue; }

        /// <summary>
        /// Variant and Degree are ignored, and only the style is kept; in Office, OneColorGradient
        /// also applies the variant and the degree to the fill.
        /// </summary>
        public void OneColorGradient(MsoGradientStyle Style, int Variant, float Degree)
        {
            GradientStyle = Style;
            Visible = MsoTriState.msoTrue;
        }
    }

    public partial class LineFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoTrue;
        public ColorFormat ForeColor { get; } = new ColorFormat();
        public float Weight { get; set; } = 0.75f;
        public MsoLineDashStyle DashStyle { get; set; } = MsoLineDashStyle.msoLineSolid;
        public float Transparency { get; set; }
    }

    public partial class ShadowFormat
    {
        public MsoTriState Visible { get; set; } = MsoTriState.msoFalse;
        public MsoShadowType Type { get; set; }
        public float Transparency { get; set; }
        public float Blur { get; set; }
    }

    public partial class TextFrame2
    {
        public TextRange2 TextRange { get; } = new TextRange2();
    }

    public partial class TextRange2
    {
        public Font2 Font { get; } = new Font2();
        public string Text { get; set; }
    }

    public partial class Font2
    {
        public MsoTriState Bold { get; set; } = MsoTriState.msoFalse;
        public float Size { get; set; }
        public string Name { get; set; }
    }
}
