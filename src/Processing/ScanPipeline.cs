using OpenCvSharp;
using ElbeBex;

namespace ElbeBex.Processing;

/// <summary>Pipeline de tratamento de cada imagem capturada: detecção da(s) página(s), correção de
/// perspectiva e alinhamento, recortes individuais, remoção de bordas, normalização e saída no
/// modo de cor escolhido. Pode gerar várias páginas a partir de uma única imagem (livro aberto).</summary>
public static class ScanPipeline
{
    /// <param name="raw">Imagem original (BGR).</param>
    public static List<ProcessedPage> Process(Mat raw, int sourceIndex, Settings s, IProgress<string>? log = null)
    {
        var outputs = new List<ProcessedPage>();

        if (s.BypassProcessing)
        {
            // The page encodes raw immediately, so raw stays owned and disposed by the caller.
            outputs.Add(new ProcessedPage(raw, sourceIndex, "original (sem processamento)"));
            return outputs;
        }

        // 1) Obter recortes (quadriláteros alinhados) conforme o modo de página
        var crops = new List<(Mat img, string note)>();
        if (s.AutoCrop && PageDetector.LooksAlreadyCropped(raw))
        {
            // Já veio recortada pelo scanner/cliente → não retificar nem ajustar
            log?.Report($"Imagem {sourceIndex + 1}: já veio recortada pelo scanner; recorte/perspectiva ignorados.");
            // A clone is taken because every crop is disposed further down, and raw belongs to the
            // caller.
            crops.Add((raw.Clone(), "já recortada"));
        }
        else if (s.AutoCrop)
        {
            var regions = PageDetector.Detect(raw, s.MinPageAreaPercent);
            // Outside multiple-document mode only the largest region is kept, so one image yields
            // one page before any book split.
            if (s.PageMode != PageMode.MultipleDocuments && regions.Count > 1)
            {
                // limita à maior área
                regions = regions.OrderByDescending(r => r.Area).Take(1).ToList();
            }

            if (regions.Count == 0)
                log?.Report($"Imagem {sourceIndex + 1}: nenhuma folha detectada, usando imagem inteira.");
            // Nothing was detected, so the whole image is used and the page is never dropped.
            if (regions.Count == 0) crops.Add((raw.Clone(), "sem recorte"));

            foreach (var reg in regions)
            {
                Mat cropped;
                if (reg.Quad != null && s.PerspectiveCorrection)
                {
                    cropped = ImageOps.WarpQuad(raw, reg.Quad);
                    // Sanidade: se o warp perspectivo resultar num recorte muito maior que a região
                    // detectada, rejeita e recorta o retângulo alinhado (mais prudente).
                    if (cropped.Width > raw.Width * 1.2 || cropped.Height > raw.Height * 1.2)
                    {
                        cropped.Dispose();
                        using (var sub = new Mat(raw, reg.Bounds)) cropped = sub.Clone();
                        crops.Add((cropped, "retângulo (warp rejeitado)"));
                        continue;
                    }
                    crops.Add((cropped, "perspectiva"));
                }
                else if (reg.Quad == null && s.PerspectiveCorrection)
                {
                    cropped = ImageOps.CropRotated(raw, reg.Box);
                    crops.Add((cropped, "retângulo rotacionado"));
                }
                else
                {
                    using (var sub = new Mat(raw, reg.Bounds)) cropped = sub.Clone();
                    crops.Add((cropped, "retângulo"));
                }
            }
        }
        else
        {
            crops.Add((raw.Clone(), "sem recorte"));
        }

        // 2) Modo Livro: separar cada página pelo vinco central (lados independentes).
        //    Antes disso: o documento pode trazer vários recortes; em modo Livro um recorte
        //    "largo" é dividido em duas páginas.
        var processedCrops = new List<(Mat mat, string note)>();
        foreach (var (inp, note) in crops)
        {
            // Only crops clearly wider than tall are split. For example, 1200x1000 is split (1200
            // > 1150), but 1100x1000 is not.
            if (s.PageMode == PageMode.Book && inp.Width > inp.Height * 1.15)
            {
                int gutter = ImageOps.FindGutterX(inp);
                // The gap around the gutter removes its shadow. A 1500 px wide crop loses 10 px on
                // each side of the gutter, and never less than 2 px.
                int margin = s.RemoveGutterShadow ? Math.Max(2, inp.Width / 150) : 0;
                // The left width is kept at least 1 px so the Rect is valid when the gutter lies
                // at the left edge.
                int lw = Math.Max(1, gutter - margin);
                int rx = Math.Min(inp.Width - 1, gutter + margin);
                using (var left = new Mat(inp, new Rect(0, 0, lw, inp.Height))) processedCrops.Add((left.Clone(), note + " | esquerda"));
                using (var right = new Mat(inp, new Rect(rx, 0, inp.Width - rx, inp.Height))) processedCrops.Add((right.Clone(), note + " | direita"));
                // The halves are clones, so the wide crop can be released here.
                inp.Dispose();
            }
            else
            {
                processedCrops.Add((inp, note));
            }
        }

        // 3) Pós-processamento de cada recorte
        foreach (var (input, note) in processedCrops)
        {
            // Every step below produces a new Mat and disposes the previous one, so exactly one
            // Mat per crop is alive at a time.
            Mat cur = input;

            // deskew fraco por página
            if (s.Deskew)
            {
                double angle = ImageOps.EstimateSkew(cur);
                // Angles below 0.1° are ignored to avoid a rotation that resamples the image for
                // no visible gain.
                if (Math.Abs(angle) >= 0.1)
                {
                    var n = ImageOps.Rotate(cur, angle);
                    cur.Dispose(); cur = n;
                    log?.Report($"Imagem {sourceIndex + 1}: deskew {angle:+0.00;-0.00}°");
                }
            }

            // remoção de bordas (moldura, buraco de grampeio, ruído de margem)
            if (s.TrimBorders)
            {
                var n = ImageOps.TrimBorders(cur, s.MarginPx, s.TrimMaxPercent);
                cur.Dispose(); cur = n;
            }

            // normalização de iluminação — antes de colorir; não se aplica ao modo preto e branco
            if (s.NormalizeLighting && s.ColorMode != ColorMode.BlackWhite)
            {
                var n = ImageOps.NormalizeLighting(cur);
                cur.Dispose(); cur = n;
            }

            // modo de cor
            var finalMat = ImageOps.ApplyColorMode(cur, s.ColorMode);
            try
            {
                cur.Dispose();
                // ProcessedPage keeps only encoded bytes, so finalMat is always released, even if
                // encoding throws.
                outputs.Add(new ProcessedPage(finalMat, sourceIndex, note));
            }
            finally { finalMat.Dispose(); }
        }

        return outputs;
    }
}
