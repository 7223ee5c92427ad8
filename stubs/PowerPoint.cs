// Stand-in for Microsoft PowerPoint ("PowerPoint.Application"), which src/PptCom.cs drives
// late-bound: only the members that the helper calls (see ../shared/office-standins.md).
// Collections are 1-based. At start one presentation holds one slide with one picture, selected,
// as after the add-in inserts it.
using System.Runtime.InteropServices;

namespace ElnoFen.Stubs.PowerPoint
{
    public class Application
    {
        public Application()
        {
            var slide = new Slide();
            ActivePresentation.Slides.Add(slide);
            ActiveWindow.Selection.Selected = slide.Shapes.Add(Array.Empty<byte>(), 120, 90, 480, 270);
        }

        public Presentation ActivePresentation { get; } = new();
        public DocumentWindow ActiveWindow { get; } = new();
    }

    public class DocumentWindow
    {
        public Selection Selection { get; } = new();
    }

    public class Selection
    {
        internal Shape? Selected;

        /// <summary>The selected shape; throws when nothing is selected.</summary>
        public ShapeRange ShapeRange => Selected is { Deleted: false } shape
            ? new ShapeRange(shape)
            : throw new COMException("Nothing appropriate is currently selected.", unchecked((int)0x80048240));
    }

    public class ShapeRange
    {
        readonly Shape _shape;
        internal ShapeRange(Shape shape) { _shape = shape; }
        /// <summary>
        /// Holds one shape, so any index but 1 throws; PowerPoint's ShapeRange can hold several
        /// selected shapes.
        /// </summary>
        public Shape this[int index] => index == 1 ? _shape : throw new COMException("The index is out of bounds.", unchecked((int)0x80070057));
    }

    public class Presentation
    {
        public Slides Slides { get; } = new();
    }

    public class Slides
    {
        readonly List<Slide> _slides = new();
        public int Count => _slides.Count;
        public Slide this[int index] => _slides[index - 1];
        internal void Add(Slide slide) => _slides.Add(slide);
    }

    public class Slide
    {
        public Shapes Shapes { get; } = new();
    }

    public class Shapes
    {
        readonly List<Shape> _shapes = new();
        public int Count => _shapes.Count;
        public Shape this[int index] => _shapes[index - 1];

        /// <summary>Reads the picture file; returns the new shape.</summary>
        public Shape AddPicture(string fileName, int linkToFile, int saveWithDocument, float left, float top, float width, float height) =>
            Add(File.ReadAllBytes(fileName), left, top, width, height);

        internal Shape Add(byte[] picture, float left, float top, float width, float height)
        {
            // Width and height are stored as given, so a -1 from AddPicture stays -1, where
            // PowerPoint takes -1 as the picture's own size; AddPicture also ignores linkToFile
            // and saveWithDocument.
            var shape = new Shape(this, picture) { Left = left, Top = top, Width = width, Height = height };
            _shapes.Add(shape);
            return shape;
        }

        internal void Remove(Shape shape) => _shapes.Remove(shape);
    }

    public class Shape
    {
        readonly Shapes _owner;
        internal Shape(Shapes owner, byte[] picture) { _owner = owner; Picture = picture; }

        internal byte[] Picture { get; }
        internal bool Deleted { get; private set; }
        public float Left { get; set; }
        public float Top { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public Tags Tags { get; } = new();

        public void Delete() { _owner.Remove(this); Deleted = true; }
    }

    public class Tags
    {
        readonly Dictionary<string, string> _tags = new(StringComparer.OrdinalIgnoreCase);
        public void Add(string name, string value) => _tags[name] = value;
        /// <summary>"" when absent.</summary>
        public string this[string name] => _tags.TryGetValue(name, out var value) ? value : "";
    }
}
