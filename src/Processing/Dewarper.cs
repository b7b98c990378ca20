using System;
using System.Runtime.InteropServices;
using System.Threading;
using OpenCvSharp;

namespace ElbeBex.Processing;

/// <summary>
/// Flattening of pages photographed at an angle or with a curled edge.
///
/// Several candidate mappings are built: a line model measured on the text,
/// a direct mesh refined line by line, a surface-based mesh, and the reference
/// pipeline of four stages (slant field, side margins, refinement and linewise
/// fine-tuning). Each candidate is remapped and checked, and the best one that
/// passes the guards is kept.
/// </summary>
public static partial class Dewarper
{
    /// <summary>Version of the flattening engine.</summary>
    public const string Version = "1.0.0";

    /// <summary>
    /// Working width of the flattening: pages are scaled to this width before
    /// the lines are measured.
    /// </summary>
    private const double RefWidth = 2606.0;        // reference image

    /// <summary>
    /// Working width of the direct mesh and of the surface-based mesh.
    /// </summary>
    private const double DirectWidth = 1593.0;    // reference image for the direct mesh

    /// <summary>
    /// Plateau in the middle of a line's profile: the region where the text
    /// is, on which the shift is robust.
    /// </summary>
    private const double LinePlateau = 0.30;

    // Seed columns and reference column for measuring the lines.
    private const int SeedLeft0 = 220, SeedLeft1 = 700;
    private const int SeedCenter0 = 1100, SeedCenter1 = 1600;
    private const int RefX = 1300;

    /// <summary>
    /// A page counts as already flat when its lines deviate by no more than
    /// this many pixels.
    /// </summary>
    public const double MaxLineDeviation = 6.0;

    /// <summary>
    /// Largest accepted difference of the right margin, in pixels.
    /// </summary>
    public const double MaxEdgeDifference = 10.0;

    private const int GS = 16;   // grid step in pixels: one measurement column every GS pixels
    private const int ExtHalf = 20;   // half-window for extrapolating the stretch ends

    // ------------------------------------------------------------------
    // Main entry points.
    // ------------------------------------------------------------------

    /// <summary>
    /// Flatten. <paramref name="progress"/> receives a percentage and a step
    /// description — the bar and the caption in the editor's window use it.
    /// </summary>
    public static Result Flatten(Mat page, Action<int, string>? progress = null,
        CancellationToken ct = default)
        => Flatten(page, keepMaps: false, progress, ct);

    /// <summary>
    /// <paramref name="keepMaps"/> asks the result to keep the complete mapping
    /// in full resolution — <c>MapX</c> and <c>MapY</c>, where for each pixel of
    /// the image to produce it says which position of the original page it comes
    /// from. With it the external engine is skipped and the surface-based mesh
    /// is always built.
    /// </summary>
    public static Result Flatten(Mat page, bool keepMaps, Action<int, string>? progress = null,
        CancellationToken ct = default)
    {
        // Progress as the engine's global percentage rather than per stage.
        void P(int p, string t) => progress?.Invoke(p, t);

        using Mat bgr = ToBgr(page);
        int W0 = bgr.Width, H0 = bgr.Height;
        double s = RefWidth / W0;
        bool scaled = Math.Abs(s - 1) > 0.002;
        using Mat im = new();
        if (scaled)
            Cv2.Resize(bgr, im, new Size(RefWidth, Math.Max(32, (int)Math.Round(H0 * s))), 0, 0,
                s < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
        else
            bgr.CopyTo(im);

        var res = new Result();
        var before = new Result();
        Validate(im, before);   // deviation measured in this page's own scale
        res.BeforeDeviation = before.LineDeviation;
        res.BeforeEdge      = before.EdgeDifference;

        // Geometric triage: if the page's lines already deviate by no more
        // than MaxLineDeviation and its margins differ by no more than
        // MaxEdgeDifference, the page is already flat and straightening it
        // would only introduce distortion.
        if (before.CheckedLines >= 5
            && before.LineDeviation  <= MaxLineDeviation
            && before.EdgeDifference <= MaxEdgeDifference)
        {
            res.Image = page.Clone();
            res.Applied = false;
            res.AlreadyFlat = true;
            res.LineDeviation = before.LineDeviation;
            res.EdgeDifference = before.EdgeDifference;
            res.CheckedLines = before.CheckedLines;
            res.Message = $"a página já está plana (desvio das linhas {before.LineDeviation:0} px, margem direita {before.EdgeDifference:0} px) — nada a corrigir";
            return res;
        }

        // The external engine is tried first. When its result isn't Ok, the
        // full pipeline runs as well and whichever result is better is kept.
        if (!keepMaps)
        {
            var pyRun = PythonEngine.Run(bgr, "aplanar", (w, t) => progress?.Invoke(w, t), ct,
                out string? flattenFail);
            if (pyRun != null)
            {
                Result pyResult = FromPython(pyRun, page, res);
                if (pyResult.Status == Outcome.Ok)
                {
                    P(100, "");
                    return pyResult;
                }

                Result internalResult = FlattenInternal(page, ct, P);
                if (internalResult.Applied && internalResult.Status != Outcome.Unsafe
                    && (internalResult.Status == Outcome.Ok || pyResult.Status == Outcome.Unsafe
                        || internalResult.LineDeviation + 3.0 <= pyResult.LineDeviation))
                {
                    pyResult.Image.Dispose();
                    return internalResult;
                }

                internalResult.Image?.Dispose();
                return pyResult;
            }
        }

        var result = FlattenCore(im, bgr, page, keepMaps, scaled, s, W0, H0, res, P, ct);
        if (!keepMaps && PythonEngine.Enabled && result.Message.Length > 0)
            result.Message += " (motor interno — " + PythonEngine.Status + ")";
        return result;
    }

    /// <summary>
    /// The full pipeline (<see cref="FlattenCore"/>), for pages where the
    /// external engine's result was not good enough.
    /// </summary>
    private static Result FlattenInternal(Mat page, CancellationToken ct, Action<int, string> P)
    {
        using Mat bgr = ToBgr(page);
        int W0 = bgr.Width, H0 = bgr.Height;
        double s = RefWidth / W0;
        bool scaled = Math.Abs(s - 1) > 0.002;
        using Mat im = new();
        if (scaled)
            Cv2.Resize(bgr, im, new Size(RefWidth, Math.Max(32, (int)Math.Round(H0 * s))), 0, 0,
                s < 1 ? InterpolationFlags.Area : InterpolationFlags.Cubic);
        else
            bgr.CopyTo(im);
        var res = new Result();
        var before = new Result();
        Validate(im, before);
        res.BeforeDeviation = before.LineDeviation;
        res.BeforeEdge      = before.EdgeDifference;
        return FlattenCore(im, bgr, page, false, scaled, s, W0, H0, res, P, ct);
    }

    private static Result FromPython(PythonEngine.Output py, Mat page, Result res)
    {
        using Mat imP = py.Image;
        double sP = RefWidth / imP.Width;
        using (Mat wide = new())
        {
            Cv2.Resize(imP, wide, new Size(RefWidth,
                Math.Max(32, (int)Math.Round(imP.Height * sP))), 0, 0, InterpolationFlags.Area);
            int rP = (int)Math.Round(ScanBorders(wide).Item2 / sP);
            rP = Math.Clamp(rP, 0, imP.Width);
            if (rP < imP.Width) imP[new Rect(rP, 0, imP.Width - rP, imP.Height)].SetTo(White);
        }
        var vP = Check(imP);
        vP.Image.Dispose();

        // Safe and passed are judged on the engine's own scale range and line
        // check; the margin is the one measured here.
        var pr = new Result
        {
            Applied        = true,
            Method         = "Python: " + py.MethodName,
            BeforeDeviation = res.BeforeDeviation,
            BeforeEdge      = res.BeforeEdge,
            LineDeviation  = vP.LineDeviation,
            EdgeDifference = vP.EdgeDifference,
            CheckedLines   = vP.CheckedLines,
            ScaleYMin      = py.ScaleMin,
            ScaleYMax      = py.ScaleMax,
            Shear          = py.Shear,
        };
        pr.Safe   = py.ScaleMin >= 0.50 && py.ScaleMax <= 1.70;
        pr.Passed = pr.Safe && (py.LinesOk || (py.Flatness < 0 && py.Deviation <= MaxLineDeviation))
            && py.ScaleMin >= 0.80 && py.ScaleMax <= 1.30
            && pr.EdgeDifference <= 20.0;
        pr.Image  = FromBgr(imP, page);
        string nmP = $"linhas: desvio {pr.BeforeDeviation:0} → {pr.LineDeviation:0} px; margem direita: {pr.BeforeEdge:0} → {pr.EdgeDifference:0} px";
        nmP += " (motor Python, método " + py.MethodName + ")";
        pr.Message = pr.Status switch
        {
            Outcome.Ok      => "página planificada — " + nmP,
            Outcome.Warning => $"planificada, mas a conferência não ficou perfeita (desvio medido pelo motor: {(py.Flatness >= 0 ? py.Flatness : py.Deviation):0.#} px) — {nmP}",
            _               => $"a correção deformaria o texto desta página (escala vertical {py.ScaleMin:0.00}–{py.ScaleMax:0.00}) — recomendado manter a original",
        };
        return pr;
    }

    private static Result FlattenCore(Mat im, Mat bgr, Mat page, bool keepMaps, bool scaled,
        double f, int W0, int H0, Result res, Action<int, string> P, CancellationToken ct)
    {
        int W = im.Width, H = im.Height;
        Cand? best = null;

        // ------------------------------------------------------------
        // The candidates, from the cheapest to the full pipeline; each
        // later one only runs while the best so far isn't good enough.
        // ------------------------------------------------------------
        string? stageFail = null;

        try
        {
            P(3, "Medindo as linhas de texto");
            var (sxL, syL, rL, nL) = LineModel(im, ct);
            best = Evaluate(im, sxL, syL, rL, nL, "linhas", res);
            if (best.R.Status != Outcome.Ok)
            {
                P(9, "Medindo as linhas de texto (2ª passada)");
                try
                {
                    var (sx2, sy2, _, _) = LineModel(best.Out, ct);
                    using (sx2) using (sy2)
                    {
                        Mat fX = RemapLin(best.X, sx2, sy2), fY = RemapLin(best.Y, sx2, sy2);
                        var c = Evaluate(im, fX, fY, rL, nL, "linhas", res);
                        if (Better(c.R, best.R))
                        {
                            best.Dispose();
                            best = c;
                        }
                        else
                            c.Dispose();
                    }
                }
                catch (Skip)
                {
                }
            }
        }
        catch (Skip ex)
        {
            stageFail = ex.Message;
        }

        if (best == null || Rank(best.R) > 0)
        {
            // Direct mesh: the identity map refined line by line on the
            // page scaled to the working width.
            Mat? rx = null, ry = null;
            try
            {
                double sc = DirectWidth / W;
                using Mat p = new();
                Cv2.Resize(im, p, new Size(DirectWidth,
                    Math.Max(32, (int)Math.Round(H * sc))), 0, 0, InterpolationFlags.Area);
                int Hp = p.Rows, Wp = p.Cols;
                rx = IdX(Hp, Wp);
                ry = IdY(Hp, Wp);
                // Three passes; the last one gives the line count and the
                // text body used for the checks.
                int nDir = 0;
                Rect bodD = default;
                for (int pass = 0; pass < 3; pass++)
                {
                    P(12 + pass * 3, "Planificando linha a linha");
                    var (q, _, _, nD, rD) = FineTuneLines(p, ref rx, ref ry, true);
                    q.Dispose();
                    nDir = nD;
                    bodD = rD;
                }
                Mat sxD = new(), syD = new();
                Cv2.Resize(rx, sxD, new Size(W, H), 0, 0, InterpolationFlags.Linear);
                Cv2.Resize(ry, syD, new Size(W, H), 0, 0, InterpolationFlags.Linear);
                sxD.ConvertTo(sxD, MatType.CV_32FC1, 1 / sc, 0.5 / sc - 0.5);
                syD.ConvertTo(syD, MatType.CV_32FC1, 1 / sc, 0.5 / sc - 0.5);
                rx.Dispose(); ry.Dispose();
                bodD = new Rect((int)(bodD.X / sc), (int)(bodD.Y / sc),
                    (int)(bodD.Width / sc), (int)(bodD.Height / sc));
                var cD = Evaluate(im, sxD, syD, bodD, nDir, "direto", res);
                rx = ry = null;

                if (cD.R.Status != Outcome.Ok)
                {
                    try
                    {
                        var (sx2, sy2, _, _) = LineModel(cD.Out, ct);
                        using (sx2) using (sy2)
                        {
                            Mat fX = RemapLin(cD.X, sx2, sy2), fY = RemapLin(cD.Y, sx2, sy2);
                            var c = Evaluate(im, fX, fY, bodD, nDir, "direto", res);
                            if (Better(c.R, cD.R))
                            {
                                cD.Dispose();
                                cD = c;
                            }
                            else
                                c.Dispose();
                        }
                    }
                    catch (Skip)
                    {
                    }
                }

                if (best == null || Better(cD.R, best.R))
                {
                    best?.Dispose();
                    best = cD;
                }
                else
                    cD.Dispose();
            }
            catch (Skip ex)
            {
                rx?.Dispose();
                ry?.Dispose();
                stageFail ??= ex.Message;
            }
        }

        if ((best == null || Rank(best.R) > 0) || keepMaps)
        {
            // Surface-based mesh, refined line by line.
            Mat? fx = null, fy = null;
            try
            {
                P(20, "Planificando pela superfície da página");
                double sc = DirectWidth / W;
                using Mat p = new();
                Cv2.Resize(im, p, new Size(DirectWidth, Math.Max(32, (int)Math.Round(H * sc))),
                    0, 0, InterpolationFlags.Area);
                (fx, fy) = SurfacePasses(p, 3, 3.0, ct);
                P(30, "Planificando linha a linha");
                var (q, _, _, nE, rE) = FineTuneLines(p, ref fx, ref fy, true);
                q.Dispose();
                Mat sxE = new(), syE = new();
                Cv2.Resize(fx, sxE, new Size(W, H), 0, 0, InterpolationFlags.Linear);
                Cv2.Resize(fy, syE, new Size(W, H), 0, 0, InterpolationFlags.Linear);
                sxE.ConvertTo(sxE, MatType.CV_32FC1, 1 / sc, 0.5 / sc - 0.5);
                syE.ConvertTo(syE, MatType.CV_32FC1, 1 / sc, 0.5 / sc - 0.5);
                fx.Dispose(); fy.Dispose();
                fx = null; fy = null;
                rE = new Rect((int)(rE.X / sc), (int)(rE.Y / sc),
                    (int)(rE.Width / sc), (int)(rE.Height / sc));
                var cE = Evaluate(im, sxE, syE, rE, nE, "superfície", res);
                if (cE.R.Status != Outcome.Ok)
                {
                    try
                    {
                        var (sx2, sy2, _, _) = LineModel(cE.Out, ct);
                        using (sx2) using (sy2)
                        {
                            Mat fX = RemapLin(cE.X, sx2, sy2), fY = RemapLin(cE.Y, sx2, sy2);
                            var c = Evaluate(im, fX, fY, rE, nE, "superfície", res);
                            if (Better(c.R, cE.R))
                            {
                                cE.Dispose();
                                cE = c;
                            }
                            else
                                c.Dispose();
                        }
                    }
                    catch (Skip)
                    {
                    }
                }

                if (best == null || Better(cE.R, best.R))
                {
                    best?.Dispose();
                    best = cE;
                }
                else
                    cE.Dispose();
            }
            catch (Skip ex)
            {
                fx?.Dispose();
                fy?.Dispose();
                stageFail ??= ex.Message;
            }
        }

        if (best == null || best.R.Status != Outcome.Ok)
        {
            Mat? sx = null, sy = null, outRef = null;
            try
            {
                P(15, "Etapa 1 de 4: campo de inclinação");
                var (mapY0, img0) = FlattenSlant(im, ct, p => P(15 + p * 35 / 100, "Etapa 1 de 4: campo de inclinação"));
                P(50, "Etapa 2 de 4: margens laterais");
                Mat aux;
                using (img0)
                using (mapY0)
                    (sx, sy, aux) = AlignMargins(im, mapY0, img0);
                P(60, "Etapa 3 de 4: refino");
                using (aux)
                    RefineByTracks(im, ref sx, ref sy, aux, ct, p => P(60 + p * 22 / 100, "Etapa 3 de 4: refino"));

                P(84, "Etapa 4 de 4: ajuste fino linha a linha");
                (outRef, _, _, int nRef, Rect rRef) = FineTuneLines(im, ref sx, ref sy, false);
                outRef.Dispose();
                var candR = Evaluate(im, sx, sy, rRef, nRef, "referência", res);
                if (best == null || Better(candR.R, best.R))
                {
                    best?.Dispose();
                    best = candR;
                }
                else
                    candR.Dispose();
            }
            catch (Skip ex)
            {
                sx?.Dispose();
                sy?.Dispose();
                outRef?.Dispose();
                stageFail ??= ex.Message;
            }
        }

        if (best == null)
        {
            res.Image = page.Clone();
            res.Applied = false;
            // The text, not a null: Message is what the caller shows.
            res.Message = stageFail ?? "não foi possível medir as linhas de texto";
            return res;
        }

        // ------------------------------------------------------------
        // Remap the original color image at full scale.
        // ------------------------------------------------------------
        P(94, "Gerando a página planificada");
        using (best)
        {
            var bP = best.R;
            res.Applied = true;
            res.Method = best.Method;
            res.Lines = bP.Lines;
            res.LineDeviation = bP.LineDeviation;
            res.EdgeDifference = bP.EdgeDifference;
            res.CheckedLines = bP.CheckedLines;
            res.Shear = bP.Shear;
            res.Shift = bP.Shift;
            res.ScaleXMin = bP.ScaleXMin;
            res.ScaleXMax = bP.ScaleXMax;
            res.ScaleYMin = bP.ScaleYMin;
            res.ScaleYMax = bP.ScaleYMax;
            res.Safe = bP.Safe;
            res.Passed = bP.Passed;

            // The maps were built on the reference image; they're brought
            // back to the original page's scale for the remap.
            if (scaled)
            {
                using Mat mapX = new();
                using Mat mapY = new();
                Cv2.Resize(best.X, mapX, new Size(W0, H0), 0, 0, InterpolationFlags.Linear);
                Cv2.Resize(best.Y, mapY, new Size(W0, H0), 0, 0, InterpolationFlags.Linear);
                mapX.ConvertTo(mapX, MatType.CV_32FC1, 1.0 / f, 0.5 / f - 0.5);
                mapY.ConvertTo(mapY, MatType.CV_32FC1, 1.0 / f, 0.5 / f - 0.5);
                using Mat outR = new();
                Cv2.Remap(bgr, outR, mapX, mapY, InterpolationFlags.Cubic,
                    BorderTypes.Constant, White);
                int scanL = Math.Clamp((int)Math.Round(best.ScanR / f), 0, W0);
                if (scanL < W0) outR[new Rect(scanL, 0, W0 - scanL, H0)].SetTo(White);
                res.Image = FromBgr(outR, page);
                if (keepMaps) { res.MapX = mapX.Clone(); res.MapY = mapY.Clone(); }
            }
            else
            {
                res.Image = FromBgr(best.Out, page);
                if (keepMaps) { res.MapX = best.X.Clone(); res.MapY = best.Y.Clone(); }
            }
        }

        string nm = $"linhas: desvio {res.BeforeDeviation:0} → {res.LineDeviation:0} px; margem direita: {res.BeforeEdge:0} → {res.EdgeDifference:0} px";
        res.Message = res.Status switch
        {
            Outcome.Ok      => "página planificada — " + nm,
            Outcome.Warning => $"planificada, mas a conferência não ficou perfeita (ideal: desvio ≤ {MaxLineDeviation:0} px e margem ≤ {MaxEdgeDifference:0} px) — {nm}",
            _               => $"a correção deformaria o texto desta página (deslocamento {res.Shift:0} px, escala horizontal {res.ScaleXMin:0.00}–{res.ScaleXMax:0.00}) — recomendado manter a original",
        };
        P(100, "Concluído");
        return res;
    }

    // ------------------------------------------------------------------
    // Picking the best candidate.
    // ------------------------------------------------------------------

    /// <summary>Lower is better.</summary>
    private static int Rank(Result r) => r.Status switch
    {
        Outcome.Ok => r.ScaleYMin >= 0.85 && r.ScaleYMax <= 1.25 && r.Shear <= 0.15 ? 0 : 1,
        Outcome.Warning => 2,
        _ => 3,
    };

    private static bool Better(Result a, Result b)
    {
        double Nota(Result r) => r.LineDeviation
            + 40.0 * Math.Max(0, 0.85 - r.ScaleYMin)
            + 40.0 * Math.Max(0, r.ScaleYMax - 1.25)
            + 40.0 * Math.Max(0, r.Shear - 0.15);
        if (Rank(a) != Rank(b)) return Rank(a) < Rank(b);
        double x = Nota(a), y = Nota(b);
        if (Math.Abs(x - y) > 3.0) return x < y;
        return a.EdgeDifference + x < b.EdgeDifference + y;
    }

    // ------------------------------------------------------------------
    // Isotonic row unification along x, in place.
    // ------------------------------------------------------------------

    private static void Unfold(Mat mapY)
    {
        int h = mapY.Rows, w = mapY.Cols;
        var v = GetFloats(mapY);
        var t = new double[h];
        bool any = false;
        for (int x = 0; x < w; x++)
        {
            for (int y = 0; y < h; y++) t[y] = v[y * w + x];

            int i = 1;
            double peak = t[0];
            int ip = 0;
            bool chg = false;
            while (i < h)
            {
                if (t[i] >= peak - 0.5)
                {
                    if (t[i] > peak)
                    {
                        peak = t[i];
                        ip = i;
                    }

                    i++;
                    continue;
                }

                int j = i;
                while (j < h && t[j] <= peak) j++;
                if (j >= h)
                {
                    for (int k = i; k < h; k++) t[k] = Math.Max(t[k], peak);
                    chg = true;
                    break;
                }

                double a = t[ip], b = t[j];
                for (int k = ip + 1; k < j; k++) t[k] = a + (b - a) * (k - ip) / (j - ip);
                chg = true;
                peak = t[j];
                ip = j;
                i = j + 1;
            }

            if (chg)
            {
                any = true;
                for (int y = 0; y < h; y++) v[y * w + x] = (float)t[y];
            }
        }

        if (any) Marshal.Copy(v, 0, mapY.Data, v.Length);
    }

    // ------------------------------------------------------------------
    // Candidate evaluation: full-scale remap and checks.
    // ------------------------------------------------------------------

    private static Cand Evaluate(Mat im, Mat mapX, Mat mapY, Rect body, int lines, string method, Result before)
    {
        var c = new Cand
        {
            X = mapX,
            Y = mapY,
            Method = method,
        };
        Unfold(mapY);
        c.Out = RemapImg(im, mapX, mapY);
        int r = ScanBorders(c.Out).Item2;
        WhitenBorders(c.Out, 0, r);
        c.ScanR = r;

        var v = c.R;
        v.Applied = true;
        v.Lines = lines;
        Validate(c.Out, v);
        MapStats(mapX, mapY, body, v, TextMask(c.Out, false));
        v.Safe = v.ScaleXMin >= 0.85 && v.ScaleXMax <= 1.15
            && v.ScaleYMin >= 0.50 && v.ScaleYMax <= 1.70 && v.Shift <= 0.08 * RefWidth;
        v.Passed = v.Passed && v.Safe && v.LineDeviation <= MaxLineDeviation
            && v.EdgeDifference <= MaxEdgeDifference
            && v.ScaleYMin >= 0.6 && v.ScaleYMax <= 1.3;
        return c;
    }

}
