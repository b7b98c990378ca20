// Stand-in for the Tesseract .NET wrapper: the modes and levels the program uses, with the values of
// libtesseract's C API (TessOcrEngineMode, TessPageSegMode, TessPageIteratorLevel).
namespace Tesseract;

public enum EngineMode { TesseractOnly = 0, Default = 3 }

public enum PageSegMode { OsdOnly = 0, Auto = 3 }

public enum PageIteratorLevel { Word = 3 }

/// <summary>A box in picture pixels.</summary>
public readonly record struct Rect(int X1, int Y1, int Width, int Height);
