// Stand-in for the Office ribbon extensibility interfaces (Microsoft.Office.Core in office.dll): the host asks
// the add-in for its ribbon XML through IRibbonExtensibility and calls each button's onAction callback with
// the IRibbonControl that was clicked.
namespace Microsoft.Office.Core
{
    public interface IRibbonExtensibility
    {
        string GetCustomUI(string RibbonID);
    }

    public interface IRibbonControl
    {
        string Id { get; }
        object Context { get; }
        string Tag { get; }
    }

    public interface IRibbonUI
    {
        void Invalidate();
        /// <summary>
        /// Office's IRibbonUI also has InvalidateControlMso and ActivateTab methods, absent here.
        /// </summary>
        void InvalidateControl(string ControlID);
    }
}

namespace Microsoft.Office.Tools
{
    /// <summary>
    /// Stand-in for VSTO's add-in base: the add-in overrides what it hands the host (its ribbon, its
    /// automation object); the VSTO runtime asks for them on the host's behalf.
    /// </summary>
    public abstract class AddInBase
    {
        protected virtual Microsoft.Office.Core.IRibbonExtensibility CreateRibbonExtensibilityObject() => null;

        protected virtual object RequestComAddInAutomationService() => null;

        public Microsoft.Office.Core.IRibbonExtensibility GetRibbonExtensibility() => CreateRibbonExtensibilityObject();

        public object GetAutomationObject() => RequestComAddInAutomationService();
    }
}
