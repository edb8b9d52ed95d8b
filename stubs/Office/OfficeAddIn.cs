// Stand-in for VSTO's custom task panes (Microsoft.Office.Tools, part of the Visual Studio Tools for Office
// runtime): the members the add-in calls. A pane holds the add-in's control, title, dock position and width;
// showing it is the host's work.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane : IDisposable
    {
        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
        }

        public UserControl Control { get; }
        public string Title { get; }
        public MsoCTPDockPosition DockPosition { get; set; } = MsoCTPDockPosition.msoCTPDockPositionRight;
        public int Width { get; set; }
        public bool Visible { get; set; }

        public void Dispose() => Control.Dispose();
    }

    public class CustomTaskPaneCollection : IEnumerable, IDisposable
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public int Count => _panes.Count;
        public CustomTaskPane this[int index] => _panes[index];

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control, title);
            _panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            customTaskPane.Dispose();
            return _panes.Remove(customTaskPane);
        }

        public IEnumerator GetEnumerator() => _panes.ToList().GetEnumerator();

        public void Dispose()
        {
            foreach (var pane in _panes) pane.Dispose();
            _panes.Clear();
        }
    }
}
