// Stand-in for Office core types (office.dll, namespace Microsoft.Office.Core): the enums the project calls,
// with Office's values.
namespace Microsoft.Office.Core
{
    public enum MsoTriState { msoTrue = -1, msoFalse = 0 }

    public enum MsoCTPDockPosition { msoCTPDockPositionRight = 2 }

    public enum MsoGradientStyle { msoGradientHorizontal = 1 }

    public enum MsoLineDashStyle { msoLineSolid = 1 }

    public enum MsoShadowType { msoShadow21 = 21 }
}
