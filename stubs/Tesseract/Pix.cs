// Stand-in for the Tesseract .NET wrapper: a leptonica picture (PIX) read by Debian's liblept.
namespace Tesseract;

public sealed class Pix : IDisposable
{
    internal IntPtr Handle;

    Pix(IntPtr handle) => Handle = handle;

    /// <summary>Decodes an encoded picture (PNG, JPEG, TIFF...).</summary>
    public static Pix LoadFromMemory(byte[] bytes)
    {
        var h = Native.Run(() => Native.pixReadMem(bytes, (UIntPtr)bytes.Length));
        if (h == IntPtr.Zero) throw new InvalidOperationException("Imagem ilegível para o OCR.");
        return new Pix(h);
    }

    public void Dispose()
    {
        if (Handle != IntPtr.Zero) Native.Run(() => Native.pixDestroy(ref Handle));
    }
}
