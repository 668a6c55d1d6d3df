// Stand-in for Visual Studio: image monikers and the image service types
// (Microsoft.VisualStudio.Imaging, Microsoft.VisualStudio.Imaging.Interop).
using System;

namespace Microsoft.VisualStudio.Imaging.Interop
{
    public struct ImageMoniker
    {
        public Guid Guid;
        public int Id;
    }

    /// <summary>
    /// This stub lacks the Background, Flags and Dpi fields of the real structure, so code that
    /// sets them does not compile.
    /// </summary>
    public struct ImageAttributes
    {
        public int StructSize;
        public uint ImageType;
        public uint Format;
        public int LogicalWidth;
        public int LogicalHeight;
    }

    public enum _UIImageType
    {
        IT_Bitmap = 0,
        IT_Icon = 1,
        IT_ImageList = 2
    }

    public enum _UIDataFormat
    {
        DF_Win32 = 0,
        DF_WinForms = 1,
        DF_WPF = 2
    }
}

namespace Microsoft.VisualStudio.Imaging
{
    using Microsoft.VisualStudio.Imaging.Interop;

    public static class KnownMonikers
    {
        private static readonly Guid Catalog = new Guid("AE27A6B0-E345-4288-96DF-5EAF394EE369");

        public static ImageMoniker StatusError => new ImageMoniker { Guid = Catalog, Id = 2926 };
        public static ImageMoniker StatusInformation => new ImageMoniker { Guid = Catalog, Id = 2933 };
        public static ImageMoniker StatusOKNew => new ImageMoniker { Guid = Catalog, Id = 3978 };
        public static ImageMoniker StatusRunning => new ImageMoniker { Guid = Catalog, Id = 2947 };
    }
}
