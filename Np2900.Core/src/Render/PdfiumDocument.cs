using System.Runtime.InteropServices;

namespace Np2900.Core.Render;

/// <summary>A PDF opened with PDFium from its bytes. PDFium is not thread-safe, so every call
/// into it, from any document, goes one at a time.</summary>
public sealed class PdfiumDocument : IDisposable
{
  private static readonly object Gate = new();
  private static bool _initialized;

  private IntPtr _doc;
  private IntPtr _data;

  public int PageCount { get; }

  /// <summary>Opens <paramref name="pdf"/>; a PDF that PDFium cannot open raises an
  /// <see cref="InvalidDataException"/> carrying PDFium's error</summary>
  public PdfiumDocument(byte[] pdf)
  {
    lock (Gate)
    {
      if (!_initialized)
      {
        Native.FPDF_InitLibrary();
        _initialized = true;
      }

      // PDFium reads the bytes for as long as the document is open: they live off the GC heap
      _data = Marshal.AllocHGlobal(Math.Max(1, pdf.Length));
      Marshal.Copy(pdf, 0, _data, pdf.Length);
      _doc = Native.FPDF_LoadMemDocument(_data, pdf.Length, null);
      if (_doc == IntPtr.Zero)
      {
        var error = (ulong)Native.FPDF_GetLastError().Value;
        Marshal.FreeHGlobal(_data);
        _data = IntPtr.Zero;
        throw new InvalidDataException("PDFium cannot open the document: " + ErrorText(error));
      }

      PageCount = Native.FPDF_GetPageCount(_doc);
    }
  }

  private static string ErrorText(ulong error) => error switch
  {
    1 => "unknown error",
    2 => "file not found or could not be opened",
    3 => "not a PDF, or damaged",
    4 => "password required or incorrect",
    5 => "unsupported security scheme",
    6 => "page not found or content error",
    _ => "error " + error,
  };

  /// <summary>Page size in PDF points (width, height)</summary>
  public (double, double) GetPageSizePt(int index)
  {
    lock (Gate)
    {
      if (Native.FPDF_GetPageSizeByIndex(Handle, index, out var w, out var h) == 0)
      {
        throw new InvalidDataException($"PDFium has no page {index + 1}");
      }

      return (w, h);
    }
  }

  /// <summary>Draws page <paramref name="index"/> on white at <paramref name="dpi"/>. A page wider
  /// than tall is turned a quarter round so that it stands on a portrait sheet</summary>
  /// <param name="annotations">Also draw annotations and form fields</param>
  /// <param name="ct">Checked before drawing</param>
  public GrayPage RenderGray(int index, int dpi, bool annotations, CancellationToken? ct)
  {
    var (wPt, hPt) = GetPageSizePt(index);
    var landscape = wPt > hPt;
    var w = (int)Math.Round((landscape ? hPt : wPt) * dpi / 72.0);
    var h = (int)Math.Round((landscape ? wPt : hPt) * dpi / 72.0);
    ct?.ThrowIfCancellationRequested();
    lock (Gate)
    {
      var page = Native.FPDF_LoadPage(Handle, index);
      if (page == IntPtr.Zero)
      {
        throw new InvalidDataException($"PDFium cannot load page {index + 1}: {ErrorText((ulong)Native.FPDF_GetLastError().Value)}");
      }

      var bitmap = IntPtr.Zero;
      try
      {
        bitmap = Native.FPDFBitmap_Create(w, h, 0);
        if (bitmap == IntPtr.Zero)
        {
          throw new OutOfMemoryException($"PDFium cannot make a {w} x {h} bitmap");
        }

        Native.FPDFBitmap_FillRect(bitmap, 0, 0, w, h, 0xFFFFFFFF);
        var flags = Native.FPDF_PRINTING | (annotations ? Native.FPDF_ANNOT : 0);
        Native.FPDF_RenderPageBitmap(bitmap, page, 0, 0, w, h, landscape ? 1 : 0, flags);
        return ToGray(Native.FPDFBitmap_GetBuffer(bitmap), Native.FPDFBitmap_GetStride(bitmap), w, h);
      }
      finally
      {
        if (bitmap != IntPtr.Zero)
        {
          Native.FPDFBitmap_Destroy(bitmap);
        }

        Native.FPDF_ClosePage(page);
      }
    }
  }

  /// <summary>BGRx to 8-bit luma (ITU-R BT.601 weights)</summary>
  private static unsafe GrayPage ToGray(IntPtr buffer, int stride, int w, int h)
  {
    var pixels = new byte[w * h];
    var src = (byte*)buffer;
    _ = Parallel.For(0, h, y =>
    {
      var row = src + (long)y * stride;
      var o = y * w;
      for (var x = 0; x < w; x++)
      {
        var p = row + x * 4;
        pixels[o + x] = (byte)((p[2] * 299 + p[1] * 587 + p[0] * 114 + 500) / 1000);
      }
    });
    return new GrayPage(pixels, w, h, w);
  }

  private IntPtr Handle => _doc != IntPtr.Zero ? _doc : throw new ObjectDisposedException(nameof(PdfiumDocument));

  public void Dispose()
  {
    lock (Gate)
    {
      if (_doc != IntPtr.Zero)
      {
        Native.FPDF_CloseDocument(_doc);
        _doc = IntPtr.Zero;
      }

      if (_data != IntPtr.Zero)
      {
        Marshal.FreeHGlobal(_data);
        _data = IntPtr.Zero;
      }
    }
  }

  /// <summary>PDFium's C API (fpdfview.h)</summary>
  private static class Native
  {
    private const string Lib = "pdfium";

    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_PRINTING = 0x800;

    [DllImport(Lib)] public static extern void FPDF_InitLibrary();
    [DllImport(Lib, CharSet = CharSet.Ansi)] public static extern IntPtr FPDF_LoadMemDocument(IntPtr data, int size, string? password);
    [DllImport(Lib)] public static extern CULong FPDF_GetLastError();
    [DllImport(Lib)] public static extern void FPDF_CloseDocument(IntPtr doc);
    [DllImport(Lib)] public static extern int FPDF_GetPageCount(IntPtr doc);
    [DllImport(Lib)] public static extern int FPDF_GetPageSizeByIndex(IntPtr doc, int index, out double width, out double height);
    [DllImport(Lib)] public static extern IntPtr FPDF_LoadPage(IntPtr doc, int index);
    [DllImport(Lib)] public static extern void FPDF_ClosePage(IntPtr page);
    [DllImport(Lib)] public static extern IntPtr FPDFBitmap_Create(int width, int height, int alpha);
    [DllImport(Lib)] public static extern int FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
    [DllImport(Lib)] public static extern IntPtr FPDFBitmap_GetBuffer(IntPtr bitmap);
    [DllImport(Lib)] public static extern int FPDFBitmap_GetStride(IntPtr bitmap);
    [DllImport(Lib)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);
    [DllImport(Lib)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
  }
}
