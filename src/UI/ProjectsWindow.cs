/*
 * Shows the station's projects from the Settings passed in, sorted by name, and lets the user add
 * one from the CNS, name and city boxes or remove the selected one. Each change goes straight into
 * s.Projects and is written with s.Save() before Fill rebuilds the list. The settings object is
 * therefore shared with whoever opened the window, and closing needs no extra step.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElbeBex.UI;

/// <summary>Lista de projetos (cartórios) desta estação: cadastra e remove, gravando nas definições.</summary>
public sealed class ProjectsWindow : Window
{
    public ProjectsWindow(Settings s)
    {
        Title = "Projetos";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new ListBox { Height = 220 };
        var txtCns = new TextBox();
        var txtName = new TextBox();
        var txtCity = new TextBox();
        var lblErr = new TextBlock { Foreground = Brushes.DarkRed, TextWrapping = TextWrapping.Wrap };
        var btnAdd = F.Btn("Adicionar", "solid primary", 110);
        var btnRemove = F.Btn("Remover", "outline danger", 100);
        var btnClose = F.Btn("Fechar", "outline", 100);

        // Binds a new sorted copy instead of s.Projects itself, so the list changes only when Fill
        // runs again after an add or remove.
        void Fill() => list.ItemsSource = s.Projects.OrderBy(p => p.Name).ToList();
        Fill();

        btnAdd.Click += (_, _) =>
        {
            var cns = txtCns.Text?.Trim() ?? "";
            // Cns é a chave do projeto (ProjectByCns, MergeProjects): vazio ou repetido não entra.
            if (cns.Length == 0) { lblErr.Text = "Informe o CNS do cartório."; return; }
            if (s.ProjectByCns(cns) != null) { lblErr.Text = $"O CNS {cns} já está na lista."; return; }
            s.Projects.Add(new Project { Cns = cns, Name = txtName.Text?.Trim() ?? "", City = txtCity.Text?.Trim() ?? "" });
            s.Save();
            // The boxes and the error line are cleared only after a successful save; a rejected
            // CNS keeps the typed text so it can be corrected.
            txtCns.Text = txtName.Text = txtCity.Text = "";
            lblErr.Text = "";
            Fill();
        };
        btnRemove.Click += (_, _) =>
        {
            // With nothing selected this does nothing; otherwise it removes the very Project
            // object the list holds, which Fill took from s.Projects.
            if (list.SelectedItem is not Project p) return;
            s.Projects.Remove(p);
            s.Save();
            Fill();
        };
        btnClose.Click += (_, _) => Close();

        var form = new StackPanel
        {
            Margin = new Avalonia.Thickness(22, 16),
            Spacing = 2,
            Children =
            {
                list, btnRemove,
                F.Label("CNS"), txtCns,
                F.Label("Nome do cartório"), txtName,
                F.Label("Cidade"), txtCity,
                lblErr, btnAdd
            }
        };

        Content = new StackPanel
        {
            Children =
            {
                F.Header("Projetos", "Cada projeto é um cartório (CNS)"),
                form,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    HorizontalAlignment = HorizontalAlignment.Right,
                    Margin = new Avalonia.Thickness(22, 8, 22, 18),
                    Children = { btnClose }
                }
            }
        };
    }
}
