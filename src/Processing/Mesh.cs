/*
 * Corrects perspective and page curl by mapping a four-sided outline onto a straight rectangle.
 * Mesh keeps the outline as one closed loop of points with four corner indices into it, and each
 * edge is the run of points between two consecutive corners. Insert and Remove shift those corner
 * indices so they still point at the same points. Warp treats each edge as a smooth curve through
 * its points and blends the four curves into a coordinate map. It builds the map on a coarse grid,
 * enlarges it to the output size, and then samples the source image through it.
 */
using OpenCvSharp;

namespace ElbeBex.Processing;

public sealed class Mesh
{
    public List<Point2f> Points { get; } = new();
    /// <summary>
    /// Indices into Points, in the order of the quad given to FromQuad; edge e runs from Corners[e]
    /// to Corners[(e + 1) % 4].
    /// </summary>
    public int[] Corners { get; } = new int[4];

    /// <summary>
    /// Each edge adds its start corner and perEdge evenly spaced interior points but not its end,
    /// which is the next edge's corner. With perEdge = 3 the loop has 16 points, the corners sit at
    /// 0, 4, 8 and 12, and the interior points are at t = 0.25, 0.5 and 0.75.
    /// </summary>
    public static Mesh FromQuad(Point2f[] q, int perEdge = 3)
    {
        var m = new Mesh();
        for (int e = 0; e < 4; e++)
        {
            var a = q[e]; var b = q[(e + 1) % 4];
            m.Corners[e] = m.Points.Count;
            m.Points.Add(a);
            for (int k = 1; k <= perEdge; k++)
            {
                float t = (float)k / (perEdge + 1);
                m.Points.Add(new Point2f(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t));
            }
        }
        return m;
    }

    public Mesh Clone()
    {
        var m = new Mesh();
        m.Points.AddRange(Points);
        Array.Copy(Corners, m.Corners, 4);
        return m;
    }

    public Point2f[] CornerPoints() => Corners.Select(i => Points[i]).ToArray();
    public bool IsCorner(int index) => Array.IndexOf(Corners, index) >= 0;

    /// <summary>Índices da borda e (topo, direita, base, esquerda).</summary>
    public List<int> EdgeIndices(int e)
    {
        int a = Corners[e], b = Corners[(e + 1) % 4];
        var l = new List<int>();
        // Steps forward modulo the point count and keeps both corners, so edge 3 wraps around to
        // point 0. With 16 points it yields 12, 13, 14, 15, 0.
        for (int i = a; ; i = (i + 1) % Points.Count) { l.Add(i); if (i == b) break; }
        return l;
    }

    public Point2f[] Edge(int e) => EdgeIndices(e).Select(i => Points[i]).ToArray();

    /// <summary>
    /// The last index of each edge is skipped, so a corner counts as part of the edge it starts. An
    /// index found on no edge falls through to edge 3.
    /// </summary>
    public int EdgeOf(int index)
    {
        for (int e = 0; e < 4; e++)
        {
            var l = EdgeIndices(e);
            int p = l.IndexOf(index);
            if (p >= 0 && p < l.Count - 1) return e;
        }
        return 3;
    }

    /// <summary>Insere um ponto numa borda, respeitando a ordem da lista.</summary>
    public int Insert(int e, float t, Point2f p)
    {
        var l = EdgeIndices(e);
        int n = l.Count;
        // Maps t onto the edge's n - 1 segments and clamps it so that l[seg + 1] exists. With n =
        // 5 and t = 0.6, floor(2.4) gives 2, so the point goes right after l[2].
        int seg = (int)Math.Clamp(Math.Floor(t * (n - 1)), 0, n - 2);
        int insertAt = l[seg] + 1;
        if (insertAt > Points.Count) insertAt = Points.Count;
        Points.Insert(insertAt, p);
        // Corners at or past the insertion point move up by one and keep naming the same points.
        // When edge 3 wraps, insertAt can equal Count, which appends the point between the last
        // point and point 0.
        for (int i = 0; i < 4; i++) if (Corners[i] >= insertAt) Corners[i]++;
        return insertAt;
    }

    public bool Remove(int index)
    {
        // Corners are never removed, so all four edges stay defined.
        if (IsCorner(index)) return false;
        Points.RemoveAt(index);
        for (int i = 0; i < 4; i++) if (Corners[i] > index) Corners[i]--;
        return true;
    }
}

/// <summary>Amostra Catmull-Rom através dos pontos guia (não extrapola), t em 0..1.</summary>
public static class MeshWarp
{
    /// <summary>
    /// Out-of-range neighbours are clamped to the end points, so the curve passes through every
    /// point and ends exactly on the first and last ones. With n = 5 and t = 0.6, u = 2.4, i = 2
    /// and f = 0.4, and the curve is drawn from p[2] to p[3] with p[1] and p[4] as controls. At t =
    /// 1, i is capped at 3 and f = 1, which returns p[4].
    /// </summary>
    public static Point2f Curve(Point2f[] p, float t)
    {
        int n = p.Length;
        if (n == 1) return p[0];
        float u = Math.Clamp(t, 0f, 1f) * (n - 1);
        int i = Math.Min((int)u, n - 2);
        float f = u - i;
        var p0 = p[Math.Max(i - 1, 0)]; var p1 = p[i]; var p2 = p[i + 1]; var p3 = p[Math.Min(i + 2, n - 1)];
        float f2 = f * f, f3 = f2 * f;
        float x = 0.5f * (2 * p1.X + (-p0.X + p2.X) * f + (2*p0.X - 5*p1.X + 4*p2.X - p3.X) * f2 + (-p0.X + 3*p1.X - 3*p2.X + p3.X) * f3);
        float y = 0.5f * (2 * p1.Y + (-p0.Y + p2.Y) * f + (2*p0.Y - 5*p1.Y + 4*p2.Y - p3.Y) * f2 + (-p0.Y + 3*p1.Y - 3*p2.Y + p3.Y) * f3);
        return new Point2f(x, y);
    }

    private static float ArcLength(Point2f[] p)
    {
        float len = 0; Point2f prev = Curve(p, 0);
        // Approximates the length with 32 straight chords.
        for (int k = 1; k <= 32; k++) { var c = Curve(p, k / 32f); len += (float)Math.Sqrt((c.X - prev.X) * (c.X - prev.X) + (c.Y - prev.Y) * (c.Y - prev.Y)); prev = c; }
        return len;
    }

    public static Mat Warp(Mat src, Mesh mesh)
    {
        var top = mesh.Edge(0); var right = mesh.Edge(1);
        var bottom = mesh.Edge(2).Reverse().ToArray();   // inverter p/ u crescer da esquerda p/ direita
        var left = mesh.Edge(3).Reverse().ToArray();     // inverter p/ v crescer de cima p/ baixo
        // The output size is the average length of opposite edges, then kept between 16 and twice
        // the source size.
        int outW = (int)Math.Round((ArcLength(top) + ArcLength(bottom)) / 2);
        int outH = (int)Math.Round((ArcLength(left) + ArcLength(right)) / 2);
        outW = Math.Clamp(outW, 16, src.Width * 2);
        outH = Math.Clamp(outH, 16, src.Height * 2);

        // malha de mapa grosseira; o Resize interpola
        int gw = Math.Max(16, outW / 8), gh = Math.Max(16, outH / 8);
        using var mapX = new Mat(gh, gw, MatType.CV_32FC1);
        using var mapY = new Mat(gh, gw, MatType.CV_32FC1);
        var x = mapX.GetGenericIndexer<float>();
        var y = mapY.GetGenericIndexer<float>();
        var qc = mesh.CornerPoints();
        var (TL, TR, BR, BL) = (qc[0], qc[1], qc[2], qc[3]);

        // pré-amostra topo/baixo/esquerda/direita na resolução da grade (evita reavaliar Curve por célula)
        var tops = new Point2f[gw]; var bottoms = new Point2f[gw];
        // gw and gh are at least 16, so gw - 1 and gh - 1 are never zero.
        for (int c = 0; c < gw; c++) { float t = (float)c / (gw - 1); tops[c] = Curve(top, t); bottoms[c] = Curve(bottom, t); }
        var lefts = new Point2f[gh]; var rights = new Point2f[gh];
        for (int r = 0; r < gh; r++) { float v = (float)r / (gh - 1); lefts[r] = Curve(left, v); rights[r] = Curve(right, v); }

        for (int r = 0; r < gh; r++)
        {
            float v = (float)r / (gh - 1);
            for (int c = 0; c < gw; c++)
            {
                float u = (float)c / (gw - 1);
                // Adds the blend between top and bottom to the blend between left and right, then
                // subtracts the bilinear blend of the corners. At u = v = 0 this gives TL + TL -
                // TL = TL, so the map matches each edge along its border.
                float sx = (1-v) * tops[c].X + v * bottoms[c].X + (1-u) * lefts[r].X + u * rights[r].X
                           - ((1-u)*(1-v) * TL.X + u*(1-v) * TR.X + (1-u)*v * BL.X + u*v * BR.X);
                float sy = (1-v) * tops[c].Y + v * bottoms[c].Y + (1-u) * lefts[r].Y + u * rights[r].Y
                           - ((1-u)*(1-v) * TL.Y + u*(1-v) * TR.Y + (1-u)*v * BL.Y + u*v * BR.Y);
                // Each cell holds the source coordinate for the matching output position, which is
                // the form Remap expects.
                x[r, c] = sx;
                y[r, c] = sy;
            }
        }

        using var sxL = new Mat(); using var syL = new Mat();
        Cv2.Resize(mapX, sxL, new Size(outW, outH), 0, 0, InterpolationFlags.Linear);
        Cv2.Resize(mapY, syL, new Size(outW, outH), 0, 0, InterpolationFlags.Linear);
        var warped = new Mat();
        // Pixels that map outside the source repeat the nearest edge pixel.
        Cv2.Remap(src, warped, sxL, syL, InterpolationFlags.Cubic, BorderTypes.Replicate);
        return warped;
    }
}
