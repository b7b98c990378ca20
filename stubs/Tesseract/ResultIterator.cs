// Stand-in for the Tesseract .NET wrapper: a libtesseract result iterator (TessResultIterator).
using System.Runtime.InteropServices;

namespace Tesseract;

public sealed class ResultIterator : IDisposable
{
    IntPtr _it;   // zero when the page gave no results

    internal ResultIterator(IntPtr it) => _it = it;

    public void Begin()
    {
        if (_it != IntPtr.Zero) Native.Run(() => Native.TessPageIteratorBegin(Native.TessResultIteratorGetPageIterator(_it)));
    }

    public string? GetText(PageIteratorLevel level)
    {
        if (_it == IntPtr.Zero) return null;
        return Native.Run(() =>
        {
            var p = Native.TessResultIteratorGetUTF8Text(_it, (int)level);
            if (p == IntPtr.Zero) return null;
            try { return Marshal.PtrToStringUTF8(p); }
            finally { Native.TessDeleteText(p); }
        });
    }

    public bool TryGetBoundingBox(PageIteratorLevel level, out Rect bounds)
    {
        var box = _it == IntPtr.Zero ? null : Native.Run(() =>
            Native.TessPageIteratorBoundingBox(Native.TessResultIteratorGetPageIterator(_it), (int)level,
                out int l, out int t, out int r, out int b) == 0 ? (Rect?)null : new Rect(l, t, r - l, b - t));
        bounds = box ?? default;
        return box != null;
    }

    /// <summary>0–100.</summary>
    public float GetConfidence(PageIteratorLevel level) => _it == IntPtr.Zero ? 0 : Native.Run(() => Native.TessResultIteratorConfidence(_it, (int)level));

    public bool Next(PageIteratorLevel level) => _it != IntPtr.Zero && Native.Run(() => Native.TessResultIteratorNext(_it, (int)level) != 0);

    public void Dispose()
    {
        if (_it != IntPtr.Zero) Native.Run(() => Native.TessResultIteratorDelete(_it));
        _it = IntPtr.Zero;
    }
}
