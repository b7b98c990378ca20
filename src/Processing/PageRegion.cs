using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>Contorno de página detectado em fundo diferente de papel + quad aproximado.</summary>
public sealed class PageRegion
{
    /// <summary>
    /// Order matches Mesh.FromQuad, which expects corners in TL, TR, BR, BL order.
    /// </summary>
    public Point2f[] Quad { get; init; }   // ordenado TL,TR,BR,BL
    public RotatedRect Box { get; init; }
    public Rect Bounds { get; init; }
    public double Area { get; init; }
}
