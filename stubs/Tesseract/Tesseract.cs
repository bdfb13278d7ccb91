// Stand-in for the Tesseract NuGet package's API (only the parts this project uses),
// calling the system's libtesseract 5 and leptonica through their C APIs.
using System.Runtime.InteropServices;

namespace Tesseract;

public enum EngineMode { TesseractOnly = 0, LstmOnly = 1, TesseractAndLstm = 2, Default = 3 }

public enum PageSegMode
{
    OsdOnly = 0, AutoOsd = 1, AutoOnly = 2, Auto = 3, SingleColumn = 4, SingleBlockVertText = 5, SingleBlock = 6,
    SingleLine = 7, SingleWord = 8, CircleWord = 9, SingleChar = 10, SparseText = 11, SparseTextOsd = 12, RawLine = 13
}

public enum PageIteratorLevel { Block = 0, Para = 1, TextLine = 2, Word = 3, Symbol = 4 }

public readonly struct Rect(int x, int y, int width, int height)
{
    public int X1 => x;
    public int Y1 => y;
    public int X2 => x + width;
    public int Y2 => y + height;
    public int Width => width;
    public int Height => height;
}

public sealed class TesseractEngine : IDisposable
{
    private IntPtr handle = Native.TessBaseAPICreate();

    // dataPath is the folder that holds the *.traineddata files.
    public TesseractEngine(string dataPath, string language, EngineMode mode)
    {
        // On a failed initialisation this stub throws InvalidOperationException, whereas the
        // package throws its own TesseractException.
        if (Native.TessBaseAPIInit2(handle, dataPath, language, (int)mode) != 0)
        {
            Dispose();
            throw new InvalidOperationException($"Tesseract failed to initialise language '{language}' from '{dataPath}'.");
        }
    }

    /// <summary>
    /// The package throws when a page from an earlier call is still undisposed, but this stub takes
    /// a new image at any time and runs recognition here, throwing InvalidOperationException if it
    /// fails.
    /// </summary>
    public Page Process(Pix image, PageSegMode mode)
    {
        Native.TessBaseAPISetPageSegMode(handle, (int)mode);
        Native.TessBaseAPISetImage2(handle, image.Handle);
        if (Native.TessBaseAPIRecognize(handle, IntPtr.Zero) != 0) throw new InvalidOperationException("Tesseract failed to recognise the image.");
        return new Page(handle);
    }

    public void Dispose()
    {
        if (handle == IntPtr.Zero) return;
        Native.TessBaseAPIEnd(handle);
        Native.TessBaseAPIDelete(handle);
        handle = IntPtr.Zero;
    }
}

public sealed class Page : IDisposable
{
    private readonly IntPtr engine;

    internal Page(IntPtr engine) => this.engine = engine;

    public string GetText() => Native.TakeText(Native.TessBaseAPIGetUTF8Text(engine)) ?? "";

    public float GetMeanConfidence() => Native.TessBaseAPIMeanTextConf(engine) / 100f;

    public ResultIterator GetIterator() => new(Native.TessBaseAPIGetIterator(engine));

    public void Dispose() => Native.TessBaseAPIClear(engine);
}

public sealed class ResultIterator : IDisposable
{
    private IntPtr handle;

    internal ResultIterator(IntPtr handle) => this.handle = handle;

    private IntPtr PageIterator => Native.TessResultIteratorGetPageIterator(handle);

    public void Begin()
    {
        if (handle != IntPtr.Zero) Native.TessPageIteratorBegin(PageIterator);
    }

    public bool Next(PageIteratorLevel level) => handle != IntPtr.Zero && Native.TessPageIteratorNext(PageIterator, (int)level) != 0;

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        bounds = default;
        if (handle == IntPtr.Zero || Native.TessPageIteratorBoundingBox(PageIterator, (int)level, out int left, out int top, out int right, out int bottom) == 0) return false;
        bounds = new Rect(left, top, right - left, bottom - top);
        return true;
    }

    public float GetConfidence(PageIteratorLevel level) => handle == IntPtr.Zero ? 0f : Native.TessResultIteratorConfidence(handle, (int)level);

    public string? GetText(PageIteratorLevel level) => handle == IntPtr.Zero ? null : Native.TakeText(Native.TessResultIteratorGetUTF8Text(handle, (int)level));

    public void Dispose()
    {
        if (handle != IntPtr.Zero) Native.TessResultIteratorDelete(handle);
        handle = IntPtr.Zero;
    }
}

public sealed class Pix : IDisposable
{
    internal IntPtr Handle;

    private Pix(IntPtr handle) => Handle = handle != IntPtr.Zero ? handle : throw new InvalidOperationException("Leptonica failed to create the image.");

    /// <summary>
    /// This stub makes no checks before calling leptonica, whereas the package rejects a depth
    /// other than 1, 2, 4, 8, 16 or 32, or a width or height that is not positive, with
    /// ArgumentException.
    /// </summary>
    public static Pix Create(int width, int height, int depth) => new(Native.pixCreate(width, height, depth));

    public int Width => Native.pixGetWidth(Handle);

    public int Height => Native.pixGetHeight(Handle);

    public PixData GetData() => new(Native.pixGetData(Handle), Native.pixGetWpl(Handle));

    public Pix Scale(float scaleX, float scaleY) => new(Native.pixScale(Handle, scaleX, scaleY));

    public void Dispose()
    {
        if (Handle != IntPtr.Zero) Native.pixDestroy(ref Handle);
    }
}

public sealed class PixData(IntPtr data, int wordsPerLine)
{
    public IntPtr Data { get; } = data;
    public int WordsPerLine { get; } = wordsPerLine;
}

internal static class Native
{
    private const string Tess = "tesseract", Lept = "leptonica";

    internal static string? TakeText(IntPtr text)
    {
        if (text == IntPtr.Zero) return null;
        string result = Marshal.PtrToStringUTF8(text)!;
        TessDeleteText(text);
        return result;
    }

    [DllImport(Tess)] internal static extern IntPtr TessBaseAPICreate();
    [DllImport(Tess)] internal static extern void TessBaseAPIDelete(IntPtr handle);
    [DllImport(Tess)] internal static extern int TessBaseAPIInit2(IntPtr handle, [MarshalAs(UnmanagedType.LPUTF8Str)] string datapath, [MarshalAs(UnmanagedType.LPUTF8Str)] string language, int oem);
    [DllImport(Tess)] internal static extern void TessBaseAPISetPageSegMode(IntPtr handle, int mode);
    [DllImport(Tess)] internal static extern void TessBaseAPISetImage2(IntPtr handle, IntPtr pix);
    [DllImport(Tess)] internal static extern int TessBaseAPIRecognize(IntPtr handle, IntPtr monitor);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPIGetUTF8Text(IntPtr handle);
    [DllImport(Tess)] internal static extern int TessBaseAPIMeanTextConf(IntPtr handle);
    [DllImport(Tess)] internal static extern IntPtr TessBaseAPIGetIterator(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessBaseAPIClear(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessBaseAPIEnd(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessDeleteText(IntPtr text);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetPageIterator(IntPtr handle);
    [DllImport(Tess)] internal static extern void TessResultIteratorDelete(IntPtr handle);
    [DllImport(Tess)] internal static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr handle, int level);
    [DllImport(Tess)] internal static extern float TessResultIteratorConfidence(IntPtr handle, int level);
    [DllImport(Tess)] internal static extern void TessPageIteratorBegin(IntPtr handle);
    [DllImport(Tess)] internal static extern int TessPageIteratorNext(IntPtr handle, int level);
    [DllImport(Tess)] internal static extern int TessPageIteratorBoundingBox(IntPtr handle, int level, out int left, out int top, out int right, out int bottom);

    [DllImport(Lept)] internal static extern IntPtr pixCreate(int width, int height, int depth);
    [DllImport(Lept)] internal static extern void pixDestroy(ref IntPtr pix);
    [DllImport(Lept)] internal static extern int pixGetWidth(IntPtr pix);
    [DllImport(Lept)] internal static extern int pixGetHeight(IntPtr pix);
    [DllImport(Lept)] internal static extern IntPtr pixGetData(IntPtr pix);
    [DllImport(Lept)] internal static extern int pixGetWpl(IntPtr pix);
    [DllImport(Lept)] internal static extern IntPtr pixScale(IntPtr pix, float scaleX, float scaleY);
}
