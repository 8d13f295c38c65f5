// Stand-in for PdfiumViewer (not served by any registry): the members the server calls,
// rendering for real through the native PDFium library (libpdfium.so beside the program).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfiumViewer
{
    /// <summary>
    /// PdfiumViewer's PdfRenderFlags has further members, such as Annotations, Grayscale and
    /// CorrectFromDpi. This stub knows only None and Transparent, and Render reads nothing but
    /// Transparent.
    /// </summary>
    [Flags]
    public enum PdfRenderFlags
    {
        None = 0,
        Transparent = 0x100
    }

    public class PdfDocument : IDisposable
    {
        private static readonly object _lock = new object();
        private static bool _initialized;
        private IntPtr _document;
        private GCHandle _data;

        public int PageCount { get; private set; }

        /// <summary>
        /// Page sizes in PDF points (1/72 inch).
        /// </summary>
        public IList<SizeF> PageSizes { get; private set; }

        public static PdfDocument Load(Stream stream)
        {
            var memory = new MemoryStream();
            stream.CopyTo(memory);
            return new PdfDocument(memory.ToArray());
        }

        public static PdfDocument Load(string path)
        {
            return new PdfDocument(File.ReadAllBytes(path));
        }

        private PdfDocument(byte[] data)
        {
            lock (_lock)
            {
                if (!_initialized)
                {
                    Native.FPDF_InitLibrary();
                    _initialized = true;
                }
                _data = GCHandle.Alloc(data, GCHandleType.Pinned);
                _document = Native.FPDF_LoadMemDocument(_data.AddrOfPinnedObject(), data.Length, null);
                if (_document == IntPtr.Zero)
                {
                    _data.Free();
                    throw new IOException("PDFium cannot load the document, error " + Native.FPDF_GetLastError());
                }
                PageCount = Native.FPDF_GetPageCount(_document);
                var sizes = new List<SizeF>();
                for (int i = 0; i < PageCount; i++)
                {
                    Native.FPDF_GetPageSizeByIndex(_document, i, out double width, out double height);
                    sizes.Add(new SizeF((float)width, (float)height));
                }
                PageSizes = sizes;
            }
        }

        /// <summary>
        /// Renders the page scaled to width x height pixels; Transparent leaves the page background clear.
        /// </summary>
        public Image Render(int page, int width, int height, float dpiX, float dpiY, PdfRenderFlags flags)
        {
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            bitmap.SetResolution(dpiX, dpiY);
            BitmapData data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            lock (_lock)
            {
                IntPtr pdfPage = Native.FPDF_LoadPage(_document, page);
                IntPtr pdfBitmap = Native.FPDFBitmap_CreateEx(width, height, 4, data.Scan0, data.Stride);
                uint background = (flags & PdfRenderFlags.Transparent) != 0 ? 0x00FFFFFFu : 0xFFFFFFFFu;
                Native.FPDFBitmap_FillRect(pdfBitmap, 0, 0, width, height, background);
                Native.FPDF_RenderPageBitmap(pdfBitmap, pdfPage, 0, 0, width, height, 0, 0x01);
                Native.FPDFBitmap_Destroy(pdfBitmap);
                Native.FPDF_ClosePage(pdfPage);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        public void Dispose()
        {
            lock (_lock)
            {
                if (_document != IntPtr.Zero)
                {
                    Native.FPDF_CloseDocument(_document);
                    _document = IntPtr.Zero;
                    _data.Free();
                }
            }
        }

        private static class Native
        {
            [DllImport("pdfium")] public static extern void FPDF_InitLibrary();
            [DllImport("pdfium")] public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string password);
            [DllImport("pdfium")] public static extern uint FPDF_GetLastError();
            [DllImport("pdfium")] public static extern int FPDF_GetPageCount(IntPtr document);
            [DllImport("pdfium")] public static extern int FPDF_GetPageSizeByIndex(IntPtr document, int index, out double width, out double height);
            [DllImport("pdfium")] public static extern IntPtr FPDF_LoadPage(IntPtr document, int index);
            [DllImport("pdfium")] public static extern void FPDF_ClosePage(IntPtr page);
            [DllImport("pdfium")] public static extern void FPDF_CloseDocument(IntPtr document);
            [DllImport("pdfium")] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr buffer, int stride);
            [DllImport("pdfium")] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
            [DllImport("pdfium")] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
            [DllImport("pdfium")] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
        }
    }
}
