/*
 * Builds a modal-style Avalonia form that creates or edits a civil-registry book (type, number,
 * sheets, year, page counting and optional project CNS). The constructor wires controls into a
 * live identification preview and a Save handler that validates input, checks for a duplicate
 * through BookStore, and only then writes the values into Book. Callers read Saved after the
 * window closes to know whether Book holds accepted values.
 */
using System.Collections.Generic;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using ElbeBex.Library;

namespace ElbeBex.UI;

/// <summary>Janela de cadastro/edição de um livro (tipo, número, folhas, ano)</summary>
public sealed class BookEditWindow : Window
{
    /// <summary>
    /// Either the instance passed in, which is edited in place, or a fresh Book; its fields change
    /// only when Save passes every check.
    /// </summary>
    public Book Book { get; } // resultado preenchido quando Saved

    /// <summary>
    /// Stays false on Cancel or when the window is closed any other way.
    /// </summary>
    public bool Saved { get; private set; }

    public BookEditWindow(Book existing, Settings s, string defaultCns = "")
    {
        Book = existing ?? new Book();
        Title = existing == null ? "Novo livro" : "Editar livro";
        Width = 480;
        // Width stays fixed while height follows the content, capped by MaxHeight; past that cap
        // the ScrollViewer below takes over.
        SizeToContent = SizeToContent.Height;
        CanResize = true;
        MaxHeight = 900;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var cbType = new ComboBox
        {
            ItemsSource = BookTypes.All.Select(BookTypes.Label).ToList(),
            SelectedIndex = System.Math.Max(0, System.Array.IndexOf(BookTypes.All, Book.Type))
        };
        var txtNumber = F.DigitsOnly(new TextBox { Text = existing?.Number.ToString() ?? "", MaxLength = 6 });
        var txtSheets = F.DigitsOnly(new TextBox { Text = existing?.Sheets.ToString() ?? "", MaxLength = 5 });
        var txtYear = F.DigitsOnly(new TextBox { Text = existing?.Year.ToString() ?? "", MaxLength = 4 });
        // A new book defaults to duplex; the single-sided option starts checked only for an
        // existing non-duplex book.
        var rbDuplex = new RadioButton { Content = "Frente e verso — cada folha tem 2 páginas", IsChecked = existing?.Duplex ?? true, GroupName = "dup" };
        var rbSingle = new RadioButton { Content = "Só frente (folhas corridas) — 1 página por folha", IsChecked = existing != null && !existing.Duplex, GroupName = "dup" };

        // projetos cadastrados (um livro pertence a no máximo um projeto/cartório)
        var projCns = new List<string> { "" };                                           // CNS por item; "" = Nenhum
        // projItems and projCns are parallel lists: the combo's selected index picks the CNS at
        // the same position, and index 0 maps to "" meaning no project.
        var projItems = new List<string> { "— Sem projeto (fora de qualquer cartório)" };
        foreach (var p in s.Projects.OrderBy(p => p.Name))
        {
            projCns.Add(p.Cns);
            projItems.Add($"CNS {p.Cns} — {p.Name}");
        }
        var cbProject = new ComboBox
        {
            ItemsSource = projItems,
            SelectedIndex = System.Math.Max(0, projCns.IndexOf(existing?.Cns ?? defaultCns))
        };
        var lblPreview = new TextBlock { FontWeight = FontWeight.SemiBold, FontSize = 14, Foreground = new SolidColorBrush(Color.Parse("#0F2850")) };
        var lblErr = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };

        // Builds the label from the current inputs, e.g. number 12, year "201", sheets 300 gives
        // "nº 12 / —  •  300 folhas", because the year only shows once it has exactly 4
        // characters.
        void UpdatePreview()
        {
            var t = BookTypes.All[System.Math.Max(0, cbType.SelectedIndex)];
            lblPreview.Text = $"Livro {BookTypes.Category(t)} nº {(txtNumber.Text?.Length > 0 ? txtNumber.Text : "—")} / " +
                $"{(txtYear.Text?.Length == 4 ? txtYear.Text : "—")}" +
                (txtSheets.Text?.Length > 0 ? $"  •  {txtSheets.Text} folhas" : "");
        }
        cbType.SelectionChanged += (_, _) => UpdatePreview();
        txtNumber.TextChanged += (_, _) => UpdatePreview();
        txtYear.TextChanged += (_, _) => UpdatePreview();
        txtSheets.TextChanged += (_, _) => UpdatePreview();
        // Runs once up front so the label is filled before the user edits anything.
        UpdatePreview();

        var save = F.Btn("Salvar livro", "solid success", 130);
        var cancel = F.Btn("Cancelar", "outline", 100);
        save.Click += (_, _) =>
        {
            // Checks run in order and stop at the first failure, leaving its message in lblErr;
            // the year must be 4 characters and within 1800–2100 inclusive.
            if (!int.TryParse(txtNumber.Text, out var num) || num <= 0) { lblErr.Text = "Informe o número do livro."; return; }
            if (!int.TryParse(txtSheets.Text, out var sheets) || sheets <= 0) { lblErr.Text = "Informe a quantidade de folhas."; return; }
            if (txtYear.Text?.Length != 4 || !int.TryParse(txtYear.Text, out var year) || year < 1800 || year > 2100)
            { lblErr.Text = "Informe o ano com 4 dígitos."; return; }

            var type = BookTypes.All[System.Math.Max(0, cbType.SelectedIndex)];
            // The duplicate check comes before any field is written, so a rejected save leaves
            // Book untouched.
            if (BookStore.Exists(type, num, year, Book.Id))
            { lblErr.Text = $"Já existe um livro {BookTypes.Category(type)} nº {num} de {year}."; return; }

            Book.Type = type;
            Book.Number = num;
            Book.Sheets = sheets;
            Book.Year = year;
            Book.Duplex = rbDuplex.IsChecked == true;
            // Stores "" when "no project" is selected.
            Book.Cns = projCns[System.Math.Max(0, cbProject.SelectedIndex)];
            // Set before Close so the caller sees true once the window has closed.
            Saved = true;
            Close();
        };
        cancel.Click += (_, _) => Close();

        var form = new StackPanel
        {
            Margin = new Avalonia.Thickness(22, 16),
            Spacing = 2,
            Children =
            {
                F.Label("Tipo do livro"), cbType,
                F.Label("Número do livro"), txtNumber, F.Caption("Somente números"),
                F.Label("Quantidade de folhas"), txtSheets,
                F.Label("Ano do livro"), txtYear, F.Caption("4 dígitos, ex.: 2013"),
                F.Label("Contagem de folhas"), rbDuplex, rbSingle,
                F.Label("Projeto (cartório)"), cbProject, F.Caption("Livros sem projeto não são sincronizados"),
                F.Label("Identificação"), lblPreview, lblErr
            }
        };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Avalonia.Thickness(22, 8, 22, 18),
            Children = { cancel, save }
        };

        Content = new ScrollViewer
        {
            Content = new StackPanel
            {
                Children =
                {
                    F.Header(existing == null ? "Cadastrar novo livro" : "Editar livro",
                        "Registro civil — tipo, número, folhas e ano"),
                    form,
                    buttons
                }
            }
        };
    }
}
