/*
 * Builds a WPF window in code that lists the store's recent clients in a grid, filtered by the
 * search box. Selecting a row copies its name into the edit box. The buttons connect, rename or
 * create a shortcut for the selected row. Any exception a button throws goes to the status line
 * instead of escaping. Connecting closes the window first and then passes the client ID to the
 * caller's callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;

namespace Zalvivio.Remote.Windows;

public sealed class RecentClientsWindow : Window
{
    private readonly DataGrid grid = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, SelectionMode = DataGridSelectionMode.Single, RowHeight = 28 };
    private readonly TextBox search = new() { Margin = new Thickness(0, 8, 0, 12) };
    private readonly TextBox name = new() { Margin = new Thickness(0, 8, 0, 12), MaxLength = 100 };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) };
    private readonly LocalStore store;

    public RecentClientsWindow(
        LocalStore store,
        Action<string> connect)
    {
        this.store = store;
        Title = "Clientes conectados";
        Width = 760;
        Height = 550;
        MinWidth = 550;
        MinHeight = 400;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var root = new DockPanel { Margin = new Thickness(18) };
        Content = root;
        var header = new StackPanel();
        DockPanel.SetDock(header, Dock.Top);
        root.Children.Add(header);
        header.Children.Add(new TextBlock { Text = "Clientes conectados", FontSize = 22, FontWeight = FontWeights.SemiBold });
        header.Children.Add(new TextBlock { Text = "Pesquisar por nome ou ID" });
        header.Children.Add(search);
        var footer = new StackPanel();
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        footer.Children.Add(new TextBlock { Text = "Nome / apelido do cliente" });
        footer.Children.Add(name);
        var buttons = new WrapPanel();
        // Local helper. The try/catch turns every action failure into text in the status line, for
        // example "Selecione um cliente." when no row is selected.
        void Action(string label, Action action)
        {
            var button = new Button { Content = label, Margin = new Thickness(0, 0, 8, 8) };
            buttons.Children.Add(button);
            button.Click += (_, _) => { try { action(); } catch (Exception error) { status.Text = error.Message; } };
        }
        // Selected() runs before Close, so with no row selected the window stays open and shows
        // the error.
        Action("Conectar", () => { var id = Selected().Id; Close(); connect(id); });
        Action("Salvar nome", () => {
            var client = Selected();
            // Passes the client's existing LastConnected, so renaming does not change its
            // last-access time.
            store.RecordClient(client.Id, name.Text, client.LastConnected);
            Refresh();
            status.Text = "Nome salvo.";
        });
        Action("Criar atalho", () => {
            var client = Selected();
            var save = new SaveFileDialog
            {
                Title = "Criar atalho do cliente",
                Filter = "Atalho do Windows (*.lnk)|*.lnk",
                FileName = "Zalvivio - " + client.Id + ".lnk",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
            };
            // ShowDialog returns bool?, so cancelling (false or null) creates nothing.
            if (save.ShowDialog(this) == true)
            {
                ClientShortcuts.Create(save.FileName, client, store);
                status.Text = "Atalho criado. A senha ou aceite será solicitado ao conectar.";
            }
        });
        footer.Children.Add(buttons);
        footer.Children.Add(status);
        // Each column binds by property name. LastAccess supplies the formatted local time rather
        // than the raw DateTimeOffset.
        foreach (var (title, value) in new[]
        {
            ("Cliente", nameof(RecentClient.Name)),
            ("ID", nameof(RecentClient.Id)),
            ("Último acesso", nameof(RecentClient.LastAccess))
        })
            grid.Columns.Add(new DataGridTextColumn
            {
                Header = title,
                Binding = new Binding(value),
                Width = new DataGridLength(1, DataGridLengthUnitType.Star)
            });
        // Clears the name box when the selection becomes empty, for example after Refresh replaces
        // the items.
        grid.SelectionChanged += (_, _) => name.Text =
            (grid.SelectedItem as RecentClient)?.Name ?? "";
        grid.MouseDoubleClick += (_, _) => {
            // This handler has no try/catch, so the type check keeps a double-click with no
            // selected row from throwing.
            if (grid.SelectedItem is RecentClient) {
                var id = Selected().Id;
                Close();
                connect(id);
            }
        };
        root.Children.Add(grid);
        search.TextChanged += (_, _) => Refresh();
        Refresh();
    }

    private RecentClient Selected() =>
        grid.SelectedItem as RecentClient ??
        throw new InvalidOperationException("Selecione um cliente.");

    private void Refresh()
    {
        // The search matches the name and ID joined by a space, ignoring case. A blank or
        // whitespace search matches every client, and "ana 12" matches Name "Ana" with an ID
        // starting "12".
        grid.ItemsSource = store.RecentClients()
            .Where(c =>
                (c.Name + " " + c.Id)
                    .Contains(search.Text.Trim(), StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // This message is written only when the filtered list is empty.
        if (grid.Items.Count == 0)
            status.Text = "Nenhum cliente conectado encontrado para este servidor.";
    }
}
