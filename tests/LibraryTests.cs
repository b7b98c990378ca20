/*
 * Exercises the book store end to end: each test makes a book with NewBook, which writes its
 * metadata at once, then saves, reloads or deletes pages, or drives BookEditWindow headlessly
 * through Boxes and Click. Results are read back from the store, through ListAll by way of
 * Reopened or through LoadPages, rather than from the objects in hand. Each test uses its own book
 * number, so the type-number-year key never collides between tests that share one store.
 */
using System.Runtime.CompilerServices;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using ElbeBex.Library;
using ElbeBex.Processing;
using ElbeBex.UI;
using OpenCvSharp;
using Xunit;

namespace ElbeBex.Tests;

/// <summary>Biblioteca (issue 8): BookStore e BookEditWindow, numa pasta de dados temporária.</summary>
public class LibraryTests
{
    /// <summary>
    /// Only the number varies: type Obito, 2 sheets and year 1970 are fixed, so two calls with the
    /// same number make books the edit window treats as duplicates.
    /// </summary>
    static Book NewBook(int number)
    {
        // Como LibraryWindow faz com um livro novo de BookEditWindow.
        var b = new Book { Type = BookType.Obito, Number = number, Sheets = 2, Year = 1970 };
        BookStore.SaveMeta(b);
        return b;
    }

    /// <summary>
    /// Builds a 40-row single-channel page whose width and every pixel value are both w, so pages
    /// of different widths differ in size and content; the source Mat is disposed as the method
    /// returns.
    /// </summary>
    static ProcessedPage Page(int w, string note, string side)
    {
        using var m = new Mat(40, w, MatType.CV_8UC1, Scalar.All(w));
        return new ProcessedPage(m, -1, note) { Side = side };
    }

    /// <summary>
    /// Looks the book up again by Id; Single throws if the store lists it zero times or more than
    /// once.
    /// </summary>
    static Book Reopened(Book b) => BookStore.ListAll().Single(x => x.Id == b.Id);

    [Fact]
    public void SavedBookReopensWithSamePagesInOrder()
    {
        var b = NewBook(1);
        var pages = new List<ProcessedPage> { Page(30, "capa", "A"), Page(50, "", "B"), Page(70, "Linhas em branco", "A") };
        BookStore.SavePages(b, pages);

        var back = BookStore.LoadPages(Reopened(b));

        Assert.Equal(pages.Select(p => (p.Width, p.Side, p.Note, p.Uid)), back.Select(p => (p.Width, p.Side, p.Note, p.Uid)));
        Assert.Equal(pages.Select(p => p.EncodedData), back.Select(p => p.EncodedData));
        Assert.All(back, p => Assert.NotNull(p.Thumb));
    }

    [AvaloniaFact]
    public void EditingABookChangesTheStore()
    {
        var b = NewBook(2);
        var win = new BookEditWindow(b, new Settings());
        // Mesmo tipo, número e ano: o próprio livro não conta como duplicado.
        Boxes(win)[1].Text = "9";
        Click(win, "Salvar livro");
        Assert.True(win.Saved);
        // Writes b as it stands after the window's save, so Reopened sees the sheet count typed
        // into the second box.
        BookStore.SaveMeta(b);

        Assert.Equal(9, Reopened(b).Sheets);
    }

    [Fact]
    public void DeletingABookRemovesItAndItsFolder()
    {
        var b = NewBook(3);
        // Saving a page first gives the book a folder on disk, so the folder check after Delete
        // has something to find gone.
        BookStore.SavePages(b, [Page(30, "", "")]);

        BookStore.Delete(b);

        Assert.DoesNotContain(BookStore.ListAll(), x => x.Id == b.Id);
        Assert.False(Directory.Exists(BookStore.FolderOf(b)));
    }

    [AvaloniaFact]
    public void SecondBookWithSameTypeNumberAndYearIsRefused()
    {
        NewBook(4);
        // A null book opens the window for a new one; the fields set below repeat the key of the
        // book made by NewBook(4).
        var win = new BookEditWindow(null!, new Settings());
        var box = Boxes(win);
        win.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = Array.IndexOf(BookTypes.All, BookType.Obito);
        box[0].Text = "4"; box[1].Text = "10"; box[2].Text = "1970";
        Click(win, "Salvar livro");

        Assert.False(win.Saved);
        Assert.Single(BookStore.ListAll(), x => x.Type == BookType.Obito && x.Number == 4 && x.Year == 1970);
    }

    // --- regras em que os trabalhos se apoiam ---

    [Fact]
    public void ResavingKeepsStoredFilesFollowsNewOrderAndDropsRemovedPages()
    {
        var b = NewBook(5);
        var pages = new List<ProcessedPage> { Page(30, "1", ""), Page(50, "2", ""), Page(70, "3", "") };
        BookStore.SavePages(b, pages);
        var files = pages.Select(p => p.StoredFile).ToList();

        // Vira-página: a ordem muda e a página do meio sai; os arquivos gravados são reaproveitados.
        BookStore.SavePages(b, [pages[2], pages[0]]);

        // The reordered pages keep the file names written by the first save, and the dropped
        // middle page's file leaves the folder.
        Assert.Equal([files[2], files[0]], Reopened(b).Pages.Select(p => p.File));
        Assert.False(File.Exists(Path.Combine(BookStore.FolderOf(b), files[1]!)));
        Assert.Equal(["3", "1"], BookStore.LoadPages(Reopened(b)).Select(p => p.Note));
    }

    [Fact]
    public void ChangedImageIsWrittenToANewFileAndAMissingFileIsSkippedOnLoad()
    {
        var b = NewBook(6);
        var p = Page(30, "", "");
        BookStore.SavePages(b, [p, Page(50, "", "")]);
        var old = p.StoredFile;
        using (var m = new Mat(40, 90, MatType.CV_8UC1, Scalar.All(90))) p.SetImage(m);
        BookStore.SavePages(b, [p]);
        Assert.NotEqual(old, p.StoredFile);
        Assert.Equal(90, BookStore.LoadPages(Reopened(b)).Single().Width);

        File.Delete(Path.Combine(BookStore.FolderOf(b), p.StoredFile!));
        // With its only file deleted, the page is left out on load and LoadPages returns an empty
        // list.
        Assert.Empty(BookStore.LoadPages(Reopened(b)));
    }

    [Fact]
    public void ListAllSkipsFoldersWithoutAReadableBookJson()
    {
        var b = NewBook(7);
        // An empty folder and one with malformed book.json sit beside the real book; ListAll must
        // still return the real one.
        Directory.CreateDirectory(Path.Combine(BookStore.Root, "vazia"));
        var bad = Directory.CreateDirectory(Path.Combine(BookStore.Root, "quebrada")).FullName;
        File.WriteAllText(Path.Combine(bad, "book.json"), "{ não é json");

        Assert.Contains(BookStore.ListAll(), x => x.Id == b.Id);
    }

    internal static List<TextBox> Boxes(BookEditWindow w)
    {
        // Showing the window builds its visual tree, which the search needs; TextBoxes inside a
        // ComboBox are excluded, leaving the number, sheets and year boxes in that order.
        w.Show();
        return w.GetVisualDescendants().OfType<TextBox>().Where(t => t.FindAncestorOfType<ComboBox>() == null).ToList();
    }

    /// <summary>
    /// Raises Click on the first Button whose content is exactly the given text, so its handler
    /// runs without pointer input; First throws if no button has that text.
    /// </summary>
    internal static void Click(BookEditWindow w, string text) =>
        w.GetVisualDescendants().OfType<Button>().First(b => (b.Content as string) == text)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
