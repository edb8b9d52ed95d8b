// Stand-in for PowerPoint (Microsoft.Office.Interop.PowerPoint, the program behind it): the members the add-in
// calls. A presentation keeps its slides and the pictures pasted on them, and Save() records them as text in
// "<presentation file>.slides.txt" beside the presentation, so a run shows its result. What is pasted is what an
// Office stand-in put on the process's clipboard (AppDomain data "Office.Clipboard").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.Office.Core;

namespace Microsoft.Office.Interop.PowerPoint
{
    public enum PpSlideLayout { ppLayoutBlank = 12 }

    public enum PpPasteDataType { ppPasteEnhancedMetafile = 2 }

    public class Application
    {
        public Application() { Presentations = new Presentations(this); }

        public Presentations Presentations { get; }
        /// <summary>
        /// Setting Visible only stores the value, whereas PowerPoint shows or hides its window.
        /// </summary>
        public MsoTriState Visible { get; set; }
    }

    public class Presentations : IEnumerable
    {
        private readonly List<Presentation> _items = new List<Presentation>();

        internal Presentations(Application app) { Application = app; }

        public Application Application { get; }
        public int Count => _items.Count;

        public Presentation Open(string FileName, MsoTriState ReadOnly = MsoTriState.msoFalse,
            MsoTriState Untitled = MsoTriState.msoFalse, MsoTriState WithWindow = MsoTriState.msoTrue)
        {
            if (!File.Exists(FileName)) throw new FileNotFoundException("PowerPoint could not open the file.", FileName);
            // Open ignores ReadOnly, Untitled and WithWindow and never reads the file's slides,
            // which come only from an earlier .slides.txt record, unlike PowerPoint, which loads
            // the presentation itself.
            var presentation = new Presentation(Path.GetFullPath(FileName));
            _items.Add(presentation);
            return presentation;
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class Presentation
    {
        internal Presentation(string fullName)
        {
            FullName = fullName;
            Slides = new Slides();
            // slides recorded by an earlier run stand in the presentation again
            if (File.Exists(RecordPath))
            {
                int count = File.ReadAllLines(RecordPath).Count(l => l.StartsWith("Slide "));
                for (int i = 1; i <= count; i++) Slides.Add(i, PpSlideLayout.ppLayoutBlank);
            }
        }

        public string FullName { get; }
        public string Name => Path.GetFileName(FullName);
        public Slides Slides { get; }
        internal string RecordPath => FullName + ".slides.txt";

        public void Save()
        {
            var text = new StringBuilder();
            text.AppendLine("Presentation " + FullName);
            foreach (Slide slide in Slides)
            {
                text.AppendLine($"Slide {slide.SlideIndex} ({slide.Layout})");
                foreach (var shape in slide.Shapes.Items)
                    text.AppendLine(string.Format(CultureInfo.InvariantCulture,
                        "  picture: {0} | left {1} top {2} width {3} height {4} points",
                        shape.Content, shape.Left, shape.Top, shape.Width, shape.Height));
            }
            File.WriteAllText(RecordPath, text.ToString());
        }
    }

    public class Slides : IEnumerable
    {
        private readonly List<Slide> _items = new List<Slide>();

        public int Count => _items.Count;
        public Slide this[int index] => _items[index - 1];

        public Slide Add(int Index, PpSlideLayout Layout)
        {
            var slide = new Slide(Layout);
            _items.Insert(Index - 1, slide);
            for (int i = 0; i < _items.Count; i++) _items[i].SlideIndex = i + 1;
            return slide;
        }

        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class Slide
    {
        internal Slide(PpSlideLayout layout) { Layout = layout; Shapes = new Shapes(); }

        public int SlideIndex { get; internal set; }
        public PpSlideLayout Layout { get; }
        public Shapes Shapes { get; }
    }

    public class Shapes
    {
        internal readonly List<ShapeRange> Items = new List<ShapeRange>();

        public int Count => Items.Count;

        /// <summary>Pastes what is on the clipboard as a picture.</summary>
        public ShapeRange PasteSpecial(PpPasteDataType DataType, MsoTriState DisplayAsIcon = MsoTriState.msoFalse,
            string IconFileName = "", int IconIndex = 0, string IconLabel = "", MsoTriState Link = MsoTriState.msoFalse)
        {
            // DataType, DisplayAsIcon and Link are ignored, and the new shape keeps zero position
            // and size until they are set, unlike PowerPoint, which pastes a picture with its own
            // size and place.
            object clip = AppDomain.CurrentDomain.GetData("Office.Clipboard");
            if (clip == null) throw new InvalidOperationException("Clipboard is empty or contains data which may not be pasted here.");
            var shape = new ShapeRange { Content = clip.ToString() };
            Items.Add(shape);
            return shape;
        }
    }

    public class ShapeRange
    {
        public string Content { get; internal set; }
        public MsoTriState LockAspectRatio { get; set; } = MsoTriState.msoTrue;
        public float Left { get; set; }
        public float Top { get; set; }
        public float Height { get; set; }
        public float Width { get; set; }
    }
}
