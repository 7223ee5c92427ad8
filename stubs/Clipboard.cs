// Stand-in for System.Windows.Forms.Clipboard (Windows only): one image, held for this process.
using System.Drawing;

namespace System.Windows.Forms
{
    public static class Clipboard
    {
        static readonly object _lock = new();
        static Image? _image;

        public static bool ContainsImage() { lock (_lock) return _image != null; }

        /// <summary>A new Image that the caller disposes, or null when the clipboard holds none.</summary>
        public static Image? GetImage() { lock (_lock) return _image == null ? null : new Bitmap(_image); }

        public static void SetImage(Image image)
        {
            lock (_lock) { _image?.Dispose(); _image = new Bitmap(image); }
        }
    }
}
