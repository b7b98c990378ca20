// Stand-in for the Tesseract .NET wrapper: the calls into Debian's libtesseract C API (tesseract/capi.h)
// and leptonica (libtesseract5, liblept5).
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;

namespace Tesseract;

internal static class Native
{
    const string Tess = "libtesseract.so.5";
    const string Lept = "liblept.so.5";

    // libtesseract goes into a link namespace of its own (dlmopen): OpenCvSharp's native library carries its
    // own libpng and binds the system libpng to it, which crashes libtesseract and leptonica in the shared one.
    // Leptonica comes in as libtesseract's dependency, so one handle serves both.
    // The libc of that namespace sets up its per-thread state only on the thread that loaded it, and a call from
    // any other thread crashes: so every call runs, through Run, on one thread of its own.
    static IntPtr _lib;
    static readonly BlockingCollection<Action> Calls = new();
    static readonly Thread Worker = StartWorker();

    static Thread StartWorker()
    {
        var t = new Thread(() => { foreach (var call in Calls.GetConsumingEnumerable()) call(); }) { IsBackground = true, Name = "Tesseract" };
        t.Start();
        return t;
    }

    /// <summary>Runs <paramref name="f"/> on the library's thread and waits for it, whichever thread calls.</summary>
    internal static T Run<T>(Func<T> f)
    {
        if (Thread.CurrentThread == Worker) return f();
        T result = default!;
        ExceptionDispatchInfo? error = null;
        using var done = new ManualResetEventSlim();
        Calls.Add(() =>
        {
            try { result = f(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
        return result;
    }

    internal static void Run(Action a) => Run(() => { a(); return 0; });

    [ModuleInitializer]
    internal static void Init() => NativeLibrary.SetDllImportResolver(typeof(Native).Assembly, (name, _, _) =>
        name is Tess or Lept ? (_lib != IntPtr.Zero ? _lib : _lib = Load()) : IntPtr.Zero);

    static IntPtr Load()
    {
        // libtesseract's OpenMP threads spin while they wait: on a busy machine a page then takes minutes.
        // One thread reads it in well under a second (unless OMP_THREAD_LIMIT is already set).
        setenv("OMP_THREAD_LIMIT", "1", 0);
        return dlmopen(-1 /* LM_ID_NEWLM */, Tess, 2 /* RTLD_NOW */);
    }

    [DllImport("libc.so.6")] static extern IntPtr dlmopen(long lmid, string file, int mode);
    [DllImport("libc.so.6")] static extern int setenv(string name, string value, int overwrite);

    [DllImport(Tess)] public static extern IntPtr TessBaseAPICreate();
    [DllImport(Tess)] public static extern void TessBaseAPIDelete(IntPtr api);
    [DllImport(Tess)] public static extern void TessBaseAPIClear(IntPtr api);
    [DllImport(Tess, CharSet = CharSet.Ansi)]
    public static extern int TessBaseAPIInit2(IntPtr api, string datapath, string language, int oem);
    [DllImport(Tess, CharSet = CharSet.Ansi)]
    public static extern int TessBaseAPISetVariable(IntPtr api, string name, string value);
    [DllImport(Tess)] public static extern void TessBaseAPISetPageSegMode(IntPtr api, int mode);
    [DllImport(Tess)] public static extern void TessBaseAPISetImage2(IntPtr api, IntPtr pix);
    [DllImport(Tess)] public static extern int TessBaseAPIRecognize(IntPtr api, IntPtr monitor);
    [DllImport(Tess)] public static extern IntPtr TessBaseAPIGetIterator(IntPtr api);
    [DllImport(Tess)]
    public static extern int TessBaseAPIDetectOrientationScript(IntPtr api, out int orientDeg, out float orientConf,
        out IntPtr scriptName, out float scriptConf);

    [DllImport(Tess)] public static extern void TessDeleteText(IntPtr text);
    [DllImport(Tess)] public static extern void TessResultIteratorDelete(IntPtr it);
    [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetPageIterator(IntPtr it);
    [DllImport(Tess)] public static extern IntPtr TessResultIteratorGetUTF8Text(IntPtr it, int level);
    [DllImport(Tess)] public static extern float TessResultIteratorConfidence(IntPtr it, int level);
    [DllImport(Tess)] public static extern int TessResultIteratorNext(IntPtr it, int level);
    [DllImport(Tess)] public static extern void TessPageIteratorBegin(IntPtr it);
    [DllImport(Tess)]
    public static extern int TessPageIteratorBoundingBox(IntPtr it, int level, out int left, out int top, out int right, out int bottom);

    [DllImport(Lept)] public static extern IntPtr pixReadMem(byte[] data, UIntPtr size);
    [DllImport(Lept)] public static extern void pixDestroy(ref IntPtr pix);
}
