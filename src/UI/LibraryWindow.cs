/*
 * Lists every book stored on this computer, merged with books known only from the sync server, and
 * lets the user open, create, edit, delete, move, upload, download or delete books from the
 * server. The constructor builds the controls and wires local functions: Refresh rebuilds the rows
 * from BookStore.ListAll, the _remote dictionary and the active filter; RefreshRemote fills
 * _remote when the window opens; DownloadRemote imports server books. Results reach the caller
 * through SelectedBook, which is set just before Close, and BooksToSync. During a transfer the
 * action buttons are disabled and a progress bar is shown; a finally block re-enables the buttons
 * and refreshes the list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ElbeBex.Library;
using ElbeBex.Services;

namespace ElbeBex.UI;

/// <summary>
/// Biblioteca de livros (book-centric): todos os livros digitalizados neste computador,
/// cada um com seu projeto, tipo, numeração e estado. Abrir, criar, editar, excluir e
/// mover entre projetos. Os livros vistos no servidor do projeto e ausentes neste computador
/// aparecem como 'Somente na API' e podem ser baixados.
/// </summary>
public sealed class LibraryWindow : Window
{
    private readonly Settings _s;
    /// <summary>
    /// Id of the book open in the main window; it marks that row as "Aberto" and blocks deleting or
    /// uploading it from here.
    /// </summary>
    private readonly string _currentId;
    private readonly DataGrid grid;
    private readonly ComboBox cbFilter;
    /// <summary>
    /// Parallel to the cbFilter items by index: 0 is "*" (all), 1 is "" (no project), then one CNS
    /// per project; handlers read it only when SelectedIndex &gt; 0.
    /// </summary>
    private readonly List<string> _filterCns = new();
    /// <summary>
    /// Rows of the current view, including remote-only placeholders, already filtered; rebuilt on
    /// each Refresh.
    /// </summary>
    private List<Book> _books = new();
    /// <summary>
    /// Stays empty when sync is off, before the server answers, or after a failed query, so every
    /// server check below then sees no server copy.
    /// </summary>
    private readonly Dictionary<string, RemoteBook> _remote = new(); // uuid → dados no servidor
    /// <summary>
    /// Non-null only when the window closed through Open or through saving a new book.
    /// </summary>
    public Book? SelectedBook { get; private set; }
    /// <summary>Livros que mudaram para um projeto cadastrado nesta estação e devem ser enviados à API;
    /// o chamador dispara o envio.</summary>
    public List<Book> BooksToSync { get; } = new();

    public LibraryWindow(Settings s, string currentId)
    {
        _s = s; _currentId = currentId;
        Title = "Biblioteca de livros"; Width = 1640; Height = 660;
        WindowStartupLocation = WindowStartupLocation.CenterOwner; WindowState = WindowState.Maximized;

        grid = new DataGrid { IsReadOnly = true, AutoGenerateColumns = false, SelectionMode = DataGridSelectionMode.Single, GridLinesVisibility = DataGridGridLinesVisibility.Horizontal };
        // Each tuple is header, binding path and width; the path must match a Row property name
        // (for example "Paginas", "Sync").
        foreach (var (header, path, width) in new[]
        {
            ("Livro", "Livro", 150.0), ("Projeto", "Projeto", 220.0), ("Tipo", "Tipo", 150.0), ("Folhas", "Folhas", 70.0),
            ("Páginas", "Paginas", 80.0), ("Situação", "Situacao", 100.0), ("Atualizado", "Atualizado", 130.0), ("Sincronizado", "Sync", 120.0),
            ("Digitalizado por", "Digitalizado", 140.0), ("Editado por", "Editado", 160.0)
        })
            grid.Columns.Add(new DataGridTextColumn { Header = header, Binding = new Avalonia.Data.Binding(path), Width = new DataGridLength(width) });

        cbFilter = new ComboBox { Width = 260 };
        FillFilter();

        var bNew = F.Btn("Novo livro", "solid primary", 110);
        var bOpen = F.Btn("Abrir", "solid success", 100);
        var bEdit = F.Btn("Editar", "outline", 100);
        var bDelete = F.Btn("Excluir", "outline", 100);
        var bMove = F.Btn("Mover para projeto...", "solid info", 160);
        var bUpload = F.Btn("Enviar à API", "solid info", 120);
        var bDownload = F.Btn("Baixar da API", "solid success", 120);
        var bDownloadAll = F.Btn("Baixar projeto da API", "outline", 160);
        var bDeleteApi = F.Btn("Excluir da API", "outline", 120);
        var bProjects = F.Btn("Projetos...", "outline", 100);
        var bClose = F.Btn("Fechar", "outline", 100);
        // Computed once per window; it hides the API buttons and stops RefreshRemote; projects
        // added later through Projects... do not change it.
        var syncOn = _s.SyncEnabled && _s.Projects.Count > 0;
        bUpload.IsVisible = bDownload.IsVisible = bDownloadAll.IsVisible = bDeleteApi.IsVisible = syncOn;

        var bar = F.Row(bNew, bOpen, bEdit, bDelete, bMove, bUpload, bDownload, bDownloadAll, bDeleteApi, bProjects, bClose,
            new TextBlock { Text = "Filtrar:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) }, cbFilter);
        bar.Margin = new Thickness(12);

        var info = F.Caption("");
        info.Margin = new Thickness(12, 4);
        info.TextTrimming = TextTrimming.CharacterEllipsis;
        info.VerticalAlignment = VerticalAlignment.Center;
        var progress = new ProgressBar
        {
            Minimum = 0, Maximum = 100, Height = 16, MinHeight = 16, Width = 320, ShowProgressText = true, IsVisible = false,
            VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 6), CornerRadius = new Avalonia.CornerRadius(8)
        };
        var statusRow = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), Children = { info, progress } };
        Grid.SetColumn(progress, 1);
        // Every show or hide resets the bar to 0.
        void ShowProgress(bool on) { progress.Value = 0; progress.IsVisible = on; }
        // Clamps the fraction to 0..1 and rounds to a whole percent: 0.456 becomes 46.
        void SetProgress(double frac) => progress.Value = Math.Round(Math.Clamp(frac, 0, 1) * 100);
        var layout = new Grid { RowDefinitions = new RowDefinitions("Auto,*,Auto"), Children = { bar, grid, statusRow } };
        Content = layout; Grid.SetRow(grid, 1); Grid.SetRow(statusRow, 2);
        grid.Margin = new Thickness(12, 0);

        void Refresh(string? selId = null)
        {
            _books = BookStore.ListAll();
            // Livros que existem no servidor mas não neste computador (ex.: livro digitalizado em outra
            // máquina e que ainda não foi baixado): aparecem como 'Somente na API' e podem ser baixados.
            var localIds = new HashSet<string>(_books.Select(b => b.Id));
            // Server books with no local folder become placeholder Books flagged RemoteOnly; a
            // missing UpdatedAt becomes DateTime.MinValue so the Atualizado column shows "—".
            foreach (var r in _remote.Values.Where(r => !localIds.Contains(r.Uuid)))
                _books.Add(new Book { Id = r.Uuid, Type = r.Type, Number = r.Number, Sheets = r.Sheets, Year = r.Year,
                    Finished = r.Finished,
                    Cns = r.Cns, UpdatedAt = r.UpdatedAt ?? DateTime.MinValue, SyncedAt = r.SyncedAt, RemoteOnly = true, RemotePages = r.Pages,
                    ScannedBy = r.ScannedBy, EditedBy = r.EditedBy, EditedAt = r.EditedAt, Duplex = r.Duplex });
            // The filter is applied after merging, so remote-only books are filtered by CNS too.
            if (cbFilter.SelectedIndex > 0) { var cns = _filterCns[cbFilter.SelectedIndex]; _books = _books.Where(b => b.Cns == cns).ToList(); }
            // Situacao checks in order: remote-only, finished, open in the main window, otherwise
            // in production. Sync shows "✓"/"↑" with the last sync time, "↑ no servidor" for a
            // never-synced local book the server already has, else "—".
            var rows = _books.Select(b => new Row
            {
                B = b,
                Projeto = string.IsNullOrEmpty(b.Cns) ? "— sem projeto" : b.Cns + " — " + (_s.ProjectByCns(b.Cns)?.Name ?? "(não cadastrado)"),
                Situacao = b.RemoteOnly ? "Somente na API" : (b.Finished ? "Concluído" : b.Id == _currentId ? "Aberto" : "Em produção"),
                Sync = b.RemoteOnly
                    ? "☁ só no servidor"
                    : b.SyncedAt is { } syncedAt ? (b.HasUnsentChanges ? "↑ " : "✓ ") + syncedAt.ToString("dd/MM HH:mm")
                    : (_remote.ContainsKey(b.Id) ? "↑ no servidor" : "—")
            }).ToList();
            grid.ItemsSource = rows;
            // Reselects by id; if selId is null or filtered out, no row is selected here.
            var row = rows.FirstOrDefault(r => r.B.Id == selId);
            if (row != null) grid.SelectedItem = row;
            info.Text = _books.Count == 0
                ? "Nenhum livro. Clique em Novo livro para começar."
                : $"{_books.Count} livro(s)  •  pasta: {BookStore.Root}";
        }
        Book? Sel() => (grid.SelectedItem as Row)?.B;
        // The first fill shows only local books, with the open book preselected; server rows
        // appear once RefreshRemote finishes.
        Refresh(_currentId);

        async System.Threading.Tasks.Task Open(Book? b)
        {
            if (b == null) return;
            // Remote-only books have no local pages, so they must be downloaded before the caller
            // can load them.
            if (b.RemoteOnly) { await Dialogs.Info(this, "Biblioteca", "Este livro está só no servidor. Clique em 'Baixar da API' para trazê-lo para este computador antes de abrir."); return; }
            // Closing with SelectedBook set hands the book to the caller.
            SelectedBook = b; Close();
        }
        // A filter change keeps the selection when the same book is still listed.
        cbFilter.SelectionChanged += (_, _) => Refresh(Sel()?.Id);
        bNew.Click += async (_, _) =>
        {
            // Novo livro no sub-projeto do filtro atual, ou no único projeto cadastrado (na estação),
            // para que a digitalização possa abrir em seguida sem trocar o sub-projeto à mão.
            var filterCns = cbFilter.SelectedIndex > 0 ? _filterCns[cbFilter.SelectedIndex]
                : _s.Projects.Count == 1 ? _s.Projects[0].Cns : "";
            var win = new BookEditWindow(null, _s, filterCns);
            await win.ShowDialog(this);
            // A saved new book is returned as SelectedBook at once; it is not queued in
            // BooksToSync.
            if (win.Saved) { BookStore.SaveMeta(win.Book); SelectedBook = win.Book; Close(); }
        };
        bOpen.Click += async (_, _) => await Open(Sel());
        // Open is off while a download or upload runs; the double tap respects it.
        grid.DoubleTapped += async (_, _) => { if (bOpen.IsEnabled) await Open(Sel()); };
        bEdit.Click += async (_, _) =>
        {
            var b = Sel(); if (b == null) return;
            if (b.RemoteOnly) { await Dialogs.Info(this, "Biblioteca", "Este livro está só no servidor. Clique em 'Baixar da API' para trazê-lo para este computador antes de editar."); return; }
            // Captured before the dialog because the edit window changes b in place, and
            // AfterProjectChange compares old and new CNS.
            var oldCns = b.Cns;
            var win = new BookEditWindow(b, _s);
            await win.ShowDialog(this);
            if (!win.Saved) return;
            BookStore.SaveMeta(b);
            AfterProjectChange(b, oldCns);
            Refresh(b.Id);
        };
        bDelete.Click += async (_, _) =>
        {
            var b = Sel(); if (b == null) return;
            if (b.Id == _currentId) { await Dialogs.Info(this, "Biblioteca", "Este livro está aberto. Feche-o antes de excluir."); return; }
            if (b.RemoteOnly) { await Dialogs.Info(this, "Biblioteca", "Este livro já não está neste computador (existe só na API). Use 'Excluir da API' para removê-lo do servidor."); return; }
            // Decided from _remote, so without a server answer every deletion is described as
            // definitive.
            var onServer = _remote.ContainsKey(b.Id);
            if (!await Dialogs.Confirm(this, "Excluir do dispositivo",
                $"Excluir {b.Title} ({b.Pages.Count} página(s)) deste computador?\n\n" +
                (onServer ? "A cópia no servidor (API) NÃO é afetada: o livro continua listado como 'Somente na API' e pode ser baixado de volta."
                          : "Atenção: este livro NÃO consta no servidor — a exclusão é definitiva."), "Sim, excluir")) return;
            BookStore.Delete(b);
            // If the server still has the book, the refresh shows it again as a remote-only row.
            Refresh(null);
        };
        bMove.Click += async (_, _) =>
        {
            var b = Sel(); if (b == null) return;
            if (b.RemoteOnly) { await Dialogs.Info(this, "Biblioteca", "Este livro está só no servidor. Clique em 'Baixar da API' para trazê-lo para este computador antes de mover."); return; }
            // names and cnss are parallel lists; index 0 with "" means no project.
            var names = new List<string> { "— Sem projeto" }; var cnss = new List<string> { "" };
            foreach (var p in _s.Projects.OrderBy(p => p.Name)) { names.Add($"CNS {p.Cns} — {p.Name}"); cnss.Add(p.Cns); }
            // Preselects the current project; a CNS not in the list gives IndexOf -1, and Math.Max
            // turns it into 0.
            var idx = await Dialogs.Choose(this, $"Mover {b.Title}", "Projeto de destino", names, Math.Max(0, cnss.IndexOf(b.Cns)));
            // A negative index means cancelled; choosing the same project does nothing.
            if (idx < 0 || cnss[idx] == b.Cns) return;
            var oldCns = b.Cns;
            b.Cns = cnss[idx];
            BookStore.SaveMeta(b);
            AfterProjectChange(b, oldCns);
            Refresh(b.Id);
        };
        // FillFilter resets the filter to "all"; the selected book stays selected if it is still
        // listed.
        bProjects.Click += async (_, _) => { await new ProjectsWindow(_s).ShowDialog(this); FillFilter(); Refresh(Sel()?.Id); };

        // Baixa do servidor a lista de livros informada, com barra de progresso.
        async System.Threading.Tasks.Task DownloadRemote(List<RemoteBook> list)
        {
            var client = new SyncClient(_s);
            var n = 0;
            // Disabling bOpen also disables the grid double tap and keeps SelectionChanged from
            // re-enabling upload while the download runs.
            foreach (var b in new[] { bUpload, bDownload, bDownloadAll, bDelete, bDeleteApi, bOpen, bNew, bEdit })
                b.IsEnabled = false;
            ShowProgress(true);
            try
            {
                foreach (var rb in list)
                {
                    n++;
                    var idx = n - 1;
                    info.Text = $"Baixando {rb.Title} ({n} de {list.Count})...";
                    SetProgress((double)idx / list.Count);
                    var (detail, remotePages) = await client.GetRemoteBookAsync(rb.Cns, rb.Uuid);
                    // Overall progress is (books done + page fraction of the current book) / book
                    // count: with 4 books, on the second (idx 1) at page 5 of 10, (1 + 0.5) / 4 =
                    // 0.375, shown as 38%. A page total of 0 counts the book as complete.
                    var prog = new Progress<(int i, int n)>(p => { info.Text = $"Baixando {rb.Title} ({idx + 1} de {list.Count}): página {p.i} de {p.n}"; SetProgress((idx + (p.n > 0 ? (double)p.i / p.n : 1)) / list.Count); });
                    // The import asks for each page by hash through this delegate, which fetches
                    // it from the same project and uuid.
                    await BookStore.ImportFromRemoteAsync(detail, remotePages, (hash, ct) => client.DownloadPageAsync(rb.Cns, rb.Uuid, hash, ct), prog);
                }
                SetProgress(1); info.Text = $"{list.Count} livro(s) baixado(s) do servidor.";
            }
            catch (Exception ex) { await Dialogs.Info(this, "Erro ao baixar", ex.Message, isError: true); }
            finally
            {
                ShowProgress(false);
                foreach (var b in new[] { bUpload, bDownload, bDownloadAll, bDelete, bDeleteApi, bOpen, bNew, bEdit })
                    b.IsEnabled = true;
                // Runs even after an error, selecting the last book of the batch.
                Refresh(list.LastOrDefault()?.Uuid);
            }
        }
        bUpload.Click += async (_, _) =>
        {
            var b = Sel(); if (b == null || b.RemoteOnly) return;
            if (b.Id == _currentId) { await Dialogs.Info(this, "Biblioteca", "Este livro está aberto. Use Salvar no livro na janela principal."); return; }
            // Upload needs the book's CNS to be a project registered at this station; books
            // without a project are refused too.
            var local = _s.ProjectByCns(b.Cns);
            if (local == null)
            {
                await Dialogs.Info(this, "Enviar à API", string.IsNullOrEmpty(b.Cns)
                    ? "Este livro não está vinculado a nenhum projeto."
                    : $"O projeto CNS {b.Cns} não está liberado nesta estação.", isError: true);
                return;
            }
            foreach (var btn in new[] { bUpload, bDownload, bDownloadAll, bDelete, bDeleteApi, bOpen, bNew, bEdit })
                btn.IsEnabled = false;
            try
            {
                var client = new SyncClient(_s);
                var prog = new Progress<(int i, int n)>(p =>
                {
                    info.Text = $"Enviando {b.Title}: página {p.i} de {p.n}";
                    SetProgress(p.n > 0 ? (double)p.i / p.n : 0);
                });
                ShowProgress(true);
                info.Text = $"Enviando {b.Title}...";
                // Returns how many pages were sent now and how many the server holds; text
                // messages from the client go to the status line.
                var (sent, total) = await client.SyncBookAsync(b, new Progress<string>(m => info.Text = m), prog);
                info.Text = $"{b.Title}: {total} página(s) no servidor ({sent} enviada(s) agora).";
                await Dialogs.Info(this, "Envio concluído", $"{b.Title}\n\n{total} página(s) no servidor, {sent} enviada(s) agora.");
            }
            catch (Exception ex) { info.Text = "Falha ao enviar: " + ex.Message; await Dialogs.Info(this, "Falha ao enviar", ex.Message, isError: true); }
            finally
            {
                ShowProgress(false);
                foreach (var btn in new[] { bUpload, bDownload, bDownloadAll, bDelete, bDeleteApi, bOpen, bNew, bEdit })
                    btn.IsEnabled = true;
                Refresh(b.Id);
            }
        };
        // Baixar: somente na API → baixa; local → pergunta antes de sobrescrever a cópia local.
        bDownload.Click += async (_, _) =>
        {
            var b = Sel(); if (b == null) return;
            // Only books present in _remote can be downloaded, local or not.
            if (!_remote.ContainsKey(b.Id)) { await Dialogs.Info(this, "Biblioteca", "Este livro não está no servidor."); return; }
            // A local copy is overwritten only after confirmation.
            if (!b.RemoteOnly && !await Dialogs.Confirm(this, "Baixar da API", $"{b.Title} já existe neste computador. Substituir a cópia local pela do servidor?", "Sim")) return;
            await DownloadRemote(new List<RemoteBook> { _remote[b.Id] });
        };
        bDownloadAll.Click += async (_, _) =>
        {
            var cns = cbFilter.SelectedIndex > 0 ? _filterCns[cbFilter.SelectedIndex] : "";
            // Local ids are read from disk, so books hidden by the filter still count as present.
            var local = BookStore.ListAll().Select(e => e.Id).ToHashSet();
            var cand = _remote.Values.Where(r => (cns == "" || r.Cns == cns) && !local.Contains(r.Uuid)).ToList();
            if (cand.Count == 0) { await Dialogs.Info(this, "Baixar projeto", "Todos os livros do servidor já estão neste computador."); return; }
            // Dividing the summed Size by 1048576 gives the MB estimate: 157286400 becomes 150.
            if (!await Dialogs.Confirm(this, "Baixar projeto da API", $"Baixar {cand.Count} livro(s) ({cand.Sum(c => c.Pages)} páginas, ~{cand.Sum(c => c.Size) / 1048576} MB) do servidor?", "Sim")) return;
            await DownloadRemote(cand);
        };
        // Exclui o livro do SERVIDOR (API). A cópia local, se houver, é preservada.
        bDeleteApi.Click += async (_, _) =>
        {
            var b = Sel();
            // Without an entry in _remote, nothing is sent to the server.
            if (b == null || !_remote.ContainsKey(b.Id)) { await Dialogs.Info(this, "Biblioteca", "Este livro não está no servidor."); return; }
            if (!await Dialogs.Confirm(this, "Excluir da API", $"Excluir {b.Title} DO SERVIDOR (API)? A cópia local (se houver) é mantida. Esta ação não pode ser desfeita.", "Sim, excluir")) return;
            try
            {
                // Uses the CNS recorded on the server, which can differ from the local b.Cns after
                // a move.
                await new SyncClient(_s).DeleteBookAsync(_remote[b.Id].Cns, b.Id);
                // A remote-only row disappears on the next refresh; a local copy stays, and its
                // Sync column no longer shows "↑ no servidor".
                _remote.Remove(b.Id);
                info.Text = $"{b.Title} excluído do servidor.";
            }
            catch (Exception ex) { await Dialogs.Info(this, "Erro", ex.Message, isError: true); }
            // Runs whether or not the deletion succeeded.
            Refresh(Sel()?.Id);
        };
        // Servidor: consulta a lista na abertura da janela, para todos os projetos cadastrados,
        // e marca na lista os livros que estão só no servidor.
        async System.Threading.Tasks.Task RefreshRemote()
        {
            // Without sync the list stays local-only.
            if (!syncOn) return;
            info.Text = "Consultando o servidor...";
            try
            {
                var client = new SyncClient(_s);
                // Cleared first; if one project's query throws, projects already read keep their
                // entries, later ones are missing, and the grid is not refreshed on that path.
                _remote.Clear();
                foreach (var p in _s.Projects)
                    foreach (var rb in await client.ListRemoteBooksAsync(p.Cns))
                        _remote[rb.Uuid] = rb;
                Refresh(Sel()?.Id);
            }
            catch (Exception ex) { info.Text = "Servidor indisponível: " + ex.Message; }
        }
        // The server is queried once, when the window is first shown.
        Opened += async (_, _) => await RefreshRemote();
        // Upload needs a local copy; remote-only rows and no selection disable it, and so does a
        // running download or upload (Open is off then). The other buttons check the selection in
        // their handlers.
        grid.SelectionChanged += (_, _) => { var sel = Sel(); bUpload.IsEnabled = sel != null && !sel.RemoteOnly && bOpen.IsEnabled; };
        // Starts disabled: the preselected row from the first Refresh was set before this handler
        // existed, so upload stays off until the user changes the selection.
        bUpload.IsEnabled = false;
        bClose.Click += (_, _) => Close();
    }

    /// <summary>
    /// Livro mudou de projeto: a cópia no servidor do projeto antigo é excluída da API em segundo
    /// plano (melhor esforço) e, se o novo projeto está cadastrado nesta estação, o livro entra em
    /// BooksToSync para o chamador enviar.
    /// </summary>
    private void AfterProjectChange(Book b, string? oldCns)
    {
        // Nothing happens when the project is unchanged or sync is disabled.
        if (b.Cns == oldCns || !_s.SyncEnabled) return;
        if (!string.IsNullOrEmpty(oldCns))
            _ = System.Threading.Tasks.Task.Run(async () => { try { await new SyncClient(_s).DeleteBookAsync(oldCns, b.Id); } catch { /* melhor esforço */ } });
        // Only books moved into a project registered here are queued; moving to no project or an
        // unregistered CNS only triggers the deletion.
        if (_s.ProjectByCns(b.Cns) != null)
            BooksToSync.Add(b); // o chamador dispara o envio
    }

    private void FillFilter()
    {
        _filterCns.Clear();
        var items = new List<string> { "Todos os livros" }; _filterCns.Add("*");
        items.Add("— Sem projeto"); _filterCns.Add("");
        foreach (var p in _s.Projects.OrderBy(p => p.Name)) { items.Add($"CNS {p.Cns} — {p.Name}"); _filterCns.Add(p.Cns); }
        cbFilter.ItemsSource = items; cbFilter.SelectedIndex = 0;
    }

    /// <summary>
    /// Row holding one book for the grid: Projeto, Situacao and Sync are fixed in Refresh, the rest
    /// read the Book on each binding.
    /// </summary>
    private sealed class Row
    {
        public Book B { get; init; } = null!;
        public string Projeto { get; init; } = "";
        public string Livro => B.Title;
        public string Tipo => BookTypes.Name(B.Type);
        /// <summary>
        /// 200 sheets scanned front and back show as "200 F/V", otherwise "200 F".
        /// </summary>
        public string Folhas => $"{B.Sheets} {(B.Duplex ? "F/V" : "F")}";
        /// <summary>
        /// Remote-only rows count the server's pages, local rows the stored pages, against the
        /// expected total: "150 / 400".
        /// </summary>
        public string Paginas => $"{(B.RemoteOnly ? B.RemotePages : B.Pages.Count)} / {B.ExpectedPages}";
        public string Situacao { get; init; } = "";
        public string Atualizado => B.UpdatedAt == DateTime.MinValue ? "—" : B.UpdatedAt.ToString("dd/MM/yyyy HH:mm");
        public string Sync { get; init; } = "";
        public string Digitalizado => B.ScannedBy.Length > 0 ? B.ScannedBy : "—";
        /// <summary>
        /// The editor's name, followed by the edit time as "(dd/MM HH:mm)" when one is recorded;
        /// "—" when no editor is stored.
        /// </summary>
        public string Editado => B.EditedBy.Length > 0 ? B.EditedBy + (B.EditedAt is { } d ? " (" + d.ToString("dd/MM HH:mm") + ")" : "") : "—";
    }
}
