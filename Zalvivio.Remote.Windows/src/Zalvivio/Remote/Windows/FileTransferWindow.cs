/*
 * A WPF window through which the technician picks one file and sends it over the session channel
 * with the FileTransfer object. The transfer's status and progress events and the channel's end
 * event are routed through Update onto the UI thread, and all three are unsubscribed when the
 * window closes. Only one send runs at a time. The sending token source marks that a send is
 * running and lets Cancel, closing the window or the session's end stop it.
 */
using System.Windows;
using System.Windows.Controls;
namespace Zalvivio.Remote.Windows;

// The local technician explicitly selects one file. The connected user
// chooses where to save it and can reject or cancel it.
public sealed class FileTransferWindow : Window {
	private readonly Zalvivio.Remote.Core.FileTransfer transfer;
	internal Zalvivio.Remote.Core.ISessionChannel Channel { get; }
	private readonly TextBox path = new() { IsReadOnly = true, Margin = new(0, 8, 0, 12) };
	private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 12, 0, 12) };
	private readonly ProgressBar progress = new() { Minimum = 0, Maximum = 100, Height = 18 };
	private readonly Button choose = new() { Content = "Selecionar arquivo", Margin = new(0, 0, 8, 8) };
	private readonly Button send = new() { Content = "Enviar", Margin = new(0, 0, 8, 8) };
	private readonly Button cancel = new() { Content = "Cancelar envio", IsEnabled = false, Margin = new(0, 0, 8, 8) };
	/// <summary>
	/// Disposed and cleared in Send's finally block, so a later click can start a new send.
	/// </summary>
	private CancellationTokenSource? sending;
	/// <summary>
	/// Set on close so that queued UI updates do nothing.
	/// </summary>
	private bool closed;
	public FileTransferWindow(Zalvivio.Remote.Core.ISessionChannel channel, Zalvivio.Remote.Core.FileTransfer transfer) {
		Channel = channel;
		this.transfer = transfer;
		Title = "Enviar arquivos — Zalvivio Remote";
		Width = 560; Height = 380; MinWidth = 420; MinHeight = 320; WindowStartupLocation = WindowStartupLocation.CenterScreen;
		StackPanel root = new() { Margin = new(22) };
		Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
		root.Children.Add(new TextBlock { Text = "Enviar arquivo ao cliente", FontSize = 22, FontWeight = FontWeights.SemiBold });
		root.Children.Add(new TextBlock { Text = "Até 256 MiB por arquivo. O cliente escolhe onde salvar e precisa aceitar o recebimento.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 10, 0, 4) });
		root.Children.Add(path);
		WrapPanel buttons = new();
		root.Children.Add(buttons); buttons.Children.Add(choose); buttons.Children.Add(send); buttons.Children.Add(cancel);
		root.Children.Add(progress); root.Children.Add(status);
		choose.Click += (_, _) => {
			Microsoft.Win32.OpenFileDialog dialog = new() { Title = "Escolha o arquivo para enviar", Multiselect = false };
			if (dialog.ShowDialog(this) == true) { path.Text = dialog.FileName; status.Text = "Arquivo selecionado. Clique em Enviar."; send.IsEnabled = true; }
		};
		send.Click += async (_, _) => await Send();
		cancel.Click += (_, _) => sending?.Cancel();
		transfer.Status += OnStatus; transfer.Progress += OnProgress; channel.Ended += OnEnded;
		// Detaching the handlers stops the transfer and the channel from invoking this window
		// after it closes. Any send still in progress is cancelled.
		Closed += (_, _) => { closed = true; sending?.Cancel(); transfer.Status -= OnStatus; transfer.Progress -= OnProgress; channel.Ended -= OnEnded; };
		send.IsEnabled = false;
		// Choosing a file needs an active channel with file permission. Sending stays off until a
		// file is picked.
		choose.IsEnabled = channel.Active && channel.Permissions.Files;
		status.Text = !channel.Active ? "A sessão está encerrada." : !channel.Permissions.Files ? "Esta sessão não permite arquivos. Encerre e peça ao cliente para marcar ‘Permitir oferecer arquivos’ ao aceitar a próxima conexão." : "Selecione um arquivo para enviar.";
	}
	/// <summary>
	/// BeginInvoke lets events raised on other threads touch the controls. The closed flag is
	/// checked again inside because the window may close before the queued action runs.
	/// </summary>
	private void Update(Action action) { if (!closed) Dispatcher.BeginInvoke(() => { if (!closed) action(); }); }
	private void OnStatus(string value) => Update(() => status.Text = value);
	/// <summary>
	/// A zero Total shows 100% rather than dividing by zero. For example, 50 of 200 bytes shows
	/// 25%.
	/// </summary>
	private void OnProgress(Zalvivio.Remote.Core.FileTransferProgress value) => Update(() => { progress.Value = value.Total == 0 ? 100 : 100.0 * value.Completed / value.Total; status.Text = $"{(value.Incoming ? "Recebendo" : "Enviando")} {value.Name}: {value.Completed:N0} / {value.Total:N0} bytes ({progress.Value:F0}%)."; });
	private void OnEnded() => Update(() => { sending?.Cancel(); choose.IsEnabled = send.IsEnabled = false; status.Text = "Sessão encerrada. Transferência interrompida."; });
	private async Task Send() {
		// Ignores clicks while a send is still running.
		if (sending is not null) return;
		sending = new(); choose.IsEnabled = send.IsEnabled = false; cancel.IsEnabled = true; progress.Value = 0; status.Text = "Preparando arquivo…";
		try {
			await transfer.SendFileAsync(path.Text, sending.Token);
			status.Text = "Arquivo entregue e verificado por SHA-256."; progress.Value = 100;
		} catch (OperationCanceledException) { status.Text = "Envio cancelado ou sessão encerrada."; }
		catch (Exception exception) { status.Text = "Não foi possível enviar: " + exception.Message; }
		finally { sending.Dispose(); sending = null; cancel.IsEnabled = false; choose.IsEnabled = Channel.Active && Channel.Permissions.Files; send.IsEnabled = choose.IsEnabled && !string.IsNullOrEmpty(path.Text); }
	}
}
