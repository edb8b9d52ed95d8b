/*
 * Keeps a single modeless advanced SQL window in two static fields. Show builds the form and its
 * DuckDB panel on first use, preloads the query under the cursor when XL_AdvSQL is the active
 * sheet, and shows the window owned by the host process's main window. The panel's callbacks save
 * queries to that sheet and step between saved rows. Closing the form clears both fields, so the
 * next Show builds a fresh pair.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using Excel=Microsoft.Office.Interop.Excel;
using XLRaterUI.Panels;
using XLRaterUI.Forms;
using XLRaterContracts.Models.Sql;
using XLRater.Orchestrators;

namespace XLRater.TaskPanes{
    public static partial class DuckDbQueryPaneHost{
        private static AdvancedSqlForm _form;
        private static DuckDbQueryPanel _panel;

        // ── public ──
        public static void Show(){
            var app = Globals.ThisAddIn.Application;
            EnsureCreated(app);
            // rehydrate from sheet if one is selected
            var ws = app.ActiveSheet as Excel.Worksheet;
            if(ws?.Name == "XL_AdvSQL"){
                var q = AdvancedSqlOrchestrator.ReadFromActiveCursor(app);
                if(q!=null) _form.Preload(q);
            }
            _form.Show(new WindowWrapper(System.Diagnostics.Process.GetCurrentProcess().MainWindowHandle));
        }

        public static void Hide(){ _form?.Hide(); }

        // ── internal ──
        private static void EnsureCreated(Excel.Application app){
            // A live form is only brought to the front, so the callbacks below are wired once per
            // form.
            if(_form!=null && !_form.IsDisposed) { _form.BringToFront(); return; }
            _panel=new DuckDbQueryPanel(DuckDbFactory.CreateForm(app),app);
            _panel.SaveRequested=(query,rowCount,status)=>{
                AdvancedSqlOrchestrator.EnsureSheet(app);
                AdvancedSqlOrchestrator.SaveQuery(app,query,rowCount,status);
            };
            _panel.OnPrevQuery=()=>Step(app,-1);
            _panel.OnNextQuery=()=>Step(app,1);
            _form=new AdvancedSqlForm(_panel);
            _form.FormClosed+=(s,e)=>{ _panel=null;_form=null; };
        }

        // ◀ / ▶ load the saved query on the XL_AdvSQL row above / below the cursor (the first query is on row 3)
        private static void Step(Excel.Application app,int delta){
            var ws=AdvancedSqlOrchestrator.EnsureSheet(app);
            ws.Activate();
            // The starting cell is kept so it can be selected again when the target row holds no
            // query; stepping up from row 3 stays on row 3 because of the Math.Max floor.
            var from=app.ActiveCell;
            ((Excel.Range)ws.Cells[Math.Max(from.Row+delta,3),1]).Select();
            var q=AdvancedSqlOrchestrator.ReadFromActiveCursor(app);
            if(q!=null) _form.Preload(q); else from.Select();
        }

        /// <summary>
        /// Also clears both fields, so a later Show rebuilds the form.
        /// </summary>
        public static void Dispose(){ _form?.Dispose();_form=null;_panel=null; }

        // Win32 owner for modeless dialog
        private sealed class WindowWrapper:IWin32Window{
            private readonly IntPtr _handle;
            public WindowWrapper(IntPtr h){_handle=h;}
            public IntPtr Handle=>_handle;
        }
    }
}
