using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media.Imaging;
using ElbeBex.Processing;

namespace ElbeBex.UI
{
    public partial class MainWindow : Window
    {
        /// <summary>Aplica o estado da barra de ferramentas.</summary>
        internal static void ApplyToolbarCollapse(ScrollViewer sv, Button b, bool recolhida)
        {
            sv.HorizontalScrollBarVisibility = recolhida ? ScrollBarVisibility.Auto : ScrollBarVisibility.Disabled;
            b.Content = recolhida ? "▾" : "▴";
        }

        /// <summary>Reprocessa todas as páginas brutas com as configurações atuais, substituindo as páginas existentes.</summary>
        private async Task ReprocessAllAsync(CancellationToken ct)
        {
            // Existing pages are disposed and cleared before anything is rebuilt, so a
            // cancellation partway through leaves only the pages reprocessed so far. A rebuilt page
            // keeps the side (A/B) of the page its raw entry gave before.
            var sides = _pages.Where(p => p.SourceIndex >= 0).DistinctBy(p => p.SourceIndex).ToDictionary(p => p.SourceIndex, p => p.Side);
            foreach (var p in _pages) p.Dispose();
            _pages.Clear(); RefreshThumbs(-1);
            // The settings are captured once so every page in this run uses the same values.
            var eff = _settings;
            var prog = Progress();
            for (int i = 0; i < _raw.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                int idx = i;
                Log($"Reprocessando {i + 1} de {_raw.Count}...", false);
                // One raw page may yield several pages.
                var made = await Task.Run(() => ReprocessSource(idx, eff, prog), ct);
                foreach (var p in made) { p.Side = sides.GetValueOrDefault(p.SourceIndex, ""); AppendPage(p); }
            }
            // With no raw pages this selects -1.
            SelectPage(_pages.Count - 1);
            Log($"Reprocessado: {_pages.Count} página(s).", false);
        }

        /// <summary>
        /// Shows at most 30 entries; with 31 or more, "..." is appended after the thirtieth.
        /// </summary>
        internal static string Listed(List<int> l) => string.Join(", ", l.Take(30)) + (l.Count > 30 ? "..." : "");
    }
}
