/*
 * Declares the six slide kinds a planned deck can use; AiSlideSpec.Type stores one of them for
 * each slide.
 */
using System.Data;
using System.Drawing.Imaging;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Drawing;
using DocumentFormat.OpenXml.Drawing.Charts;
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Presentation;
using O = DocumentFormat.OpenXml;     // OpenXmlElement lives here
using XLRaterCore.AI;
using A = DocumentFormat.OpenXml.Drawing;
using C = DocumentFormat.OpenXml.Drawing.Charts;
using D = DocumentFormat.OpenXml.Drawing.Diagrams;
namespace XLRaterCore
{
   public enum SlideType
    {
        /// <summary>
        /// TitleSlide is member 0, so a new AiSlideSpec has this Type until it is set.
        /// </summary>
        TitleSlide,
        SectionHeader,
        DataTable,
        BarChart,
        KpiDashboard,
        TwoColumn
    }
}
