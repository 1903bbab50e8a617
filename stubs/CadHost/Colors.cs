// Plain stand-in for the CAD host's .NET API (Teigha.Colors, Teigha.GraphicsInterface). It is no
// copy of the host; see README.
using System;

namespace Teigha.Colors
{
    public enum ColorMethod { ByLayer = 192, ByBlock = 193, ByColor = 194, ByAci = 195 }

    [Serializable]
    public sealed class Color
    {
        private Color(ColorMethod method, short index) { ColorMethod = method; ColorIndex = index; }
        public ColorMethod ColorMethod { get; private set; }
        public short ColorIndex { get; private set; }
        public static Color FromColorIndex(ColorMethod colorMethod, short colorIndex) { return new Color(colorMethod, colorIndex); }
    }

    [Serializable]
    public struct Transparency
    {
        private readonly byte _alpha;
        public Transparency(byte alpha) { _alpha = alpha; }
        public byte Alpha { get { return _alpha; } }
    }
}

namespace Teigha.GraphicsInterface
{
    [Serializable]
    public struct FontDescriptor
    {
        /// <summary>
        /// Only the typeface is kept; the host's descriptor also keeps bold, italic, character set
        /// and pitch, which are dropped here.
        /// </summary>
        public FontDescriptor(string typeFace, bool bold, bool italic, int characterSet, int pitchAndFamily)
        {
            TypeFace = typeFace;
        }
        public string TypeFace { get; private set; }
    }
}
