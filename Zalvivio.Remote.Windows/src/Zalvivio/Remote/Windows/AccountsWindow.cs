/*
 * A WPF window, built entirely in code, that lets the user sign in or register, manage linked
 * computers, grant and revoke access, review and end sessions, manage organization members, change
 * the password and set Windows startup. Every server operation goes through peer.CommandAsync with
 * a command name and an optional payload. Saved logins and local revocations go through
 * LocalStore. Each button action is wrapped by Buttons, which reports failures in the bottom
 * status line. SignedIn resets the cached views and tab availability for whichever identity is
 * current, and runs on Loaded and after login or logout.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using Zalvivio.Remote.Core;

namespace Zalvivio.Remote.Windows;

public sealed class AccountsWindow : Window
{
    readonly RemotePeer peer;
    readonly LocalStore store;
    /// <summary>
    /// Receives the chosen device Id and whether permanent access is wanted. The window closes
    /// right after each call.
    /// </summary>
    readonly Action<string,bool> connect;
    readonly TextBlock status = new() {TextWrapping=TextWrapping.Wrap,Margin=new Thickness(16)};
    /// <summary>
    /// The invite box sits on the first tab but is also filled by the invite generator on the last
    /// tab, so a generated code is ready to use for registration.
    /// </summary>
    readonly TextBox email=new(),name=new(),invite=new(),alias=new(),search=new(),grantEmail=new(),grantRequester=new(),grantDevice=new(),member=new();
    readonly PasswordBox password=new(),currentPassword=new(),newPassword=new();
    readonly CheckBox remember=new() {Content="Manter minha conta conectada neste usuário Windows",IsChecked=true,Margin=new Thickness(0,12,0,0)},
        control=new() {Content="Permitir controle do mouse e teclado",IsChecked=true},
        files=new() {Content="Permitir oferecer arquivos (cada recebimento exige aceite)"};
    readonly DataGrid devices, history, grants;
    /// <summary>
    /// Holds the full list from the last "devices" command. The grid only ever shows a filtered
    /// copy built by Filter, so clearing this empties the grid on the next Filter.
    /// </summary>
    List<DeviceInfo> all = [];
    readonly TabControl tabs;

    public AccountsWindow(RemotePeer peer, LocalStore store, Action<string,bool> connect)
    {
        this.peer=peer; this.store=store; this.connect=connect; Title="Zalvivio Remote — Minha conta e computadores"; Width=850; Height=590; MinWidth=550; MinHeight=400;
        devices=Table(("Computador","Name"),("ID","Id"),("Online","Online"),("Meu","Owned"),("Favorito","Favorite"),("Apelido","Alias"),("Permanente","Permanent"),("Revogado","Revoked"));
        history=Table(("Computador","DeviceId"),("Usuário","UserEmail"),("Modo","DisplayMode"),("Início UTC","Started"),("Término UTC","Ended"),("Duração","Duration"),("Resultado","DisplayResult"));
        grants=Table(("Conta","Email"),("Dispositivo autorizado","RequesterDevice"),("Controle","Control"),("Arquivos","Files"),("Permanente","Permanent"));
        // The status line is added and docked first, so the tabs, added last, fill the remaining
        // space.
        var root=new DockPanel(); DockPanel.SetDock(status,Dock.Bottom); root.Children.Add(status); tabs=new TabControl{Margin=new Thickness(14)}; root.Children.Add(tabs); Content=root;
        // Minha conta
        var login=Page(tabs,"Minha conta"); Field(login,"Nome (novo cadastro)",name); Field(login,"E-mail da conta individual",email); Field(login,"Senha individual · mínimo 14 caracteres",password);
        Field(login,"Convite da sua organização (opcional no cadastro)",invite); login.Children.Add(remember);
        Note(login,"Ao manter conectado, a senha da conta será guardada com proteção do seu usuário Windows para reentrar após reconexões. Sair da conta remove essa senha salva.");
        // For an automatic device account, the account's own e-mail is never shown, only the saved
        // login's or an empty string. Unchecking remember forgets the saved password immediately,
        // before any new login.
        var saved=store.SavedLogin(); email.Text=store.IsAutomaticDeviceAccount(peer.Account)?saved?.Email??"":peer.Account?.Email??saved?.Email??""; remember.Unchecked+=(_,_)=>store.ForgetLogin();
        // Logout order: drop the saved password, tell the server, re-establish automatic device
        // identification, then refresh the UI for that identity.
        Buttons(login,("Entrar",()=>Login(false)),("Criar minha conta de cliente",()=>Login(true)),("Sair da conta",async()=>{store.ForgetLogin();await peer.CommandAsync<string>("logout");await new AutomaticDeviceAuthentication(store).EnsureAsync(peer);SignedIn();}));
        Note(login,"Conta pessoal opcional. Para conectar por ID e senha, o aplicativo identifica este dispositivo automaticamente, sem digitar e-mail ou senha de conta. Gerenciamento de computadores vinculados continua exigindo sua conta e permissões.");
        Note(login,"Cadastros sem convite criam organizações separadas. Contas de técnicos são provisionadas pelo administrador da Zalvivio. Entrar em uma conta não concede acesso automático aos computadores de outras pessoas.");
        // Computadores
        var devicesPage=Page(tabs,"Computadores"); Field(devicesPage,"Pesquisar por nome, ID ou apelido",search); search.TextChanged+=(_,_)=>Filter(); devicesPage.Children.Add(devices);
        Field(devicesPage,"Nome deste computador / apelido do favorito",alias); alias.Text=Environment.MachineName;
        // Selected throws when no row is chosen. Buttons turns that into a status message, so no
        // command is sent.
        Buttons(devicesPage,("Atualizar",Refresh),("Vincular este computador",async()=>{await peer.CommandAsync<string>("claim",alias.Text,true);await Refresh();}),("Salvar favorito",async()=>{await peer.CommandAsync<string>("favorite",new FavoriteRequest(Selected().Id,alias.Text,true));await Refresh();}),("Remover favorito",async()=>{await peer.CommandAsync<string>("favorite",new FavoriteRequest(Selected().Id,"",false));await Refresh();}));
        // These handlers are synchronous and return a completed task only to fit the Func<Task>
        // shape that Buttons expects.
        Buttons(devicesPage,("Acesso assistido",()=>{connect(Selected().Id,false);Close();return Task.CompletedTask;}),("Acesso permanente",()=>{connect(Selected().Id,true);Close();return Task.CompletedTask;}));
        Buttons(devicesPage,("Revogar computador",async()=>{await peer.CommandAsync<string>("revoke-device",Selected().Id,true);await Refresh();}),("Restaurar computador",async()=>{await peer.CommandAsync<string>("restore-device",Selected().Id,true);await Refresh();}));
        // Permissões
        var perms=Page(tabs,"Permissões"); Field(perms,"ID do computador do qual você é proprietário",grantDevice); grantDevice.Text=peer.Id; Field(perms,"E-mail da conta autorizada",grantEmail); perms.Children.Add(control); perms.Children.Add(files); Field(perms,"ID do dispositivo autorizado (vazio permite acesso assistido dos dispositivos desta conta)",grantRequester);
        // Copying the selected grant into the fields makes "Revogar permissão selecionada" target
        // that row.
        perms.Children.Add(grants); grants.SelectionChanged+=(_,_)=>{if(grants.SelectedItem is GrantInfo grant){grantEmail.Text=grant.Email;grantRequester.Text=grant.RequesterDevice;}};
        // Both grant and revoke build the request with permanent set to false. Local revocation
        // runs only when the managed device is this computer and a requester is named. An empty
        // requester is skipped because the empty string is what the disable-all button passes to
        // RevokeLocal.
        Buttons(perms,("Consultar permissões",async()=>grants.ItemsSource=await peer.CommandAsync<List<GrantInfo>>("grants",grantDevice.Text,true)),("Autorizar acesso assistido",async()=>{await peer.CommandAsync<string>("grant",Grant(false));status.Text="Permissão salva. O acesso assistido continua exigindo senha temporária e aceite local.";}),("Revogar permissão selecionada",async()=>{await peer.CommandAsync<string>("revoke",Grant(false));if(grantDevice.Text==peer.Id&&grantRequester.Text!=""){store.RevokeLocal(grantRequester.Text);}status.Text="Permissão revogada; sessões dependentes foram encerradas.";}));
        Note(perms,"O acesso permanente é ativado no computador atendido durante uma sessão assistida autorizada, pelo botão Autorizar acesso permanente. Ele é vinculado à conta e ao dispositivo solicitante.");
        // Histórico
        var historyPage=Page(tabs,"Histórico"); historyPage.Children.Add(history); Buttons(historyPage,("Atualizar histórico",async()=>history.ItemsSource=await peer.CommandAsync<List<HistoryInfo>>("history"))); Buttons(historyPage,("Encerrar sessão selecionada",async()=>{if(history.SelectedItem is not HistoryInfo info)throw new InvalidOperationException("Selecione uma sessão.");await peer.CommandAsync<string>("revoke-session",info.Id);history.ItemsSource=await peer.CommandAsync<List<HistoryInfo>>("history");})); Note(historyPage,"Registro de início, término, duração e resultado. Não há gravação de vídeo das sessões.");
        // Equipe e segurança
        var advanced=Page(tabs,"Equipe e segurança"); Field(advanced,"E-mail de membro da sua organização",member);
        Buttons(advanced,("Gerar convite de 24 horas",async()=>{invite.Text=await peer.CommandAsync<string>("invite",new InvitationRequest(member.Text));status.Text="Convite: "+invite.Text+" · Compartilhe com o destinatário pelo seu canal de confiança.";}),("Desativar membro",async()=>{await peer.CommandAsync<string>("member",new MemberRequest(member.Text,false));status.Text="Desativação aplicada ao membro da sua organização.";}),("Reativar membro",async()=>{await peer.CommandAsync<string>("member",new MemberRequest(member.Text,true));status.Text="Reativação aplicada.";}));
        Field(advanced,"Senha atual",currentPassword); Field(advanced,"Nova senha individual · mínimo 14 caracteres",newPassword);
        // The saved login is forgotten because its stored password no longer matches.
        Buttons(advanced,("Alterar senha",async()=>{await peer.CommandAsync<string>("password",new PasswordChange(currentPassword.Password,newPassword.Password));store.ForgetLogin();currentPassword.Clear();newPassword.Clear();status.Text="Senha alterada. Entre novamente com a nova senha para manter conectado. Outras conexões desta conta foram invalidadas.";}));
        // The checkbox mirrors whether a "Zalvivio Remote" value exists under the current user's
        // Run key. It is read once here and not refreshed afterwards.
        var startup=new CheckBox{Content="Abrir o Zalvivio Remote quando eu entrar no Windows",Margin=new Thickness(0,20,0,10)}; using (var key=Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")) startup.IsChecked=key?.GetValue("Zalvivio Remote")!=null; advanced.Children.Add(startup);
        // Running under dotnet.exe is refused, since a Run entry would then start only the host.
        // The path is quoted so that spaces survive. DeleteValue with false does not throw when
        // the value is absent. Disable-all clears local permissions with an empty requester and
        // then ends sessions with an empty argument.
        Buttons(advanced,("Salvar inicialização",()=>{using var startupKey=Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");var executable=Environment.ProcessPath;if(startup.IsChecked==true){if(Path.GetFileName(executable).Equals("dotnet.exe",StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("Use o executável publicado para configurar a inicialização.");startupKey.SetValue("Zalvivio Remote","\""+executable+"\"");}else startupKey.DeleteValue("Zalvivio Remote",false);status.Text="Inicialização salva para este usuário Windows. Não há acesso à tela de login nem serviço oculto.";return Task.CompletedTask;}),("Desativar todo acesso permanente local",async()=>{store.RevokeLocal("");await peer.EndAsync("");status.Text="Autorizações permanentes locais removidas. Este computador voltará a exigir acesso assistido.";}));
        Loaded+=(_,_)=>SignedIn();
    }

    /// <summary>
    /// If the command throws, nothing is saved and the typed fields stay as they are. On success,
    /// only e-mail and password are stored, with the other two fields empty, and the password and
    /// invite boxes are cleared.
    /// </summary>
    async Task Login(bool register){var credentials=new Credentials(email.Text,password.Password,name.Text,invite.Text);await peer.CommandAsync<AccountInfo>(register?"register":"login",credentials);if(remember.IsChecked==true)store.SaveLogin(new(credentials.Email,credentials.Password,"","" )); else store.ForgetLogin();password.Clear();invite.Clear();SignedIn();}
    /// <summary>
    /// Clears every cached list and the grant fields so no data from a previous identity remains.
    /// For an automatic device account only the first tab stays enabled. The status line shows one
    /// of three texts: automatic account, no account yet, or the account's name, e-mail, role and
    /// tenant.
    /// </summary>
    void SignedIn(){all=[];Filter();history.ItemsSource=grants.ItemsSource=null;grantEmail.Clear();grantRequester.Clear();bool automatic=store.IsAutomaticDeviceAccount(peer.Account);foreach(TabItem item in tabs.Items)item.IsEnabled=!automatic||item==tabs.Items[0];status.Text=automatic?"Acesso por ID ativo. Este dispositivo está identificado automaticamente, sem conta pessoal. Entre somente para usar os recursos de gerenciamento.":peer.Account is null?"Conectando à identificação automática deste dispositivo…":$"{peer.Account.Name} · {peer.Account.Email} · {(peer.Account.Role=="technician"?"Técnico Zalvivio":"Cliente")} · organização {peer.Account.Tenant}";}
    /// <summary>
    /// All text is trimmed, so stray spaces in pasted IDs or e-mails do not reach the server.
    /// </summary>
    GrantRequest Grant(bool permanent)=>new(grantDevice.Text.Trim(),grantEmail.Text.Trim(),grantRequester.Text.Trim(),control.IsChecked==true,files.IsChecked==true,permanent);
    DeviceInfo Selected()=>devices.SelectedItem is DeviceInfo device?device:throw new InvalidOperationException("Selecione um computador.");
    async Task Refresh(){all=await peer.CommandAsync<List<DeviceInfo>>("devices");Filter();}
    /// <summary>
    /// The match runs on Name, Id and Alias joined together, so a query can span field boundaries.
    /// For example, name "PC" and id "12" match "C1". An empty query keeps every row.
    /// </summary>
    void Filter(){var query=search.Text.Trim();devices.ItemsSource=all.Where(d=>(d.Name+d.Id+d.Alias).Contains(query,StringComparison.OrdinalIgnoreCase)).ToList();}
    /// <summary>
    /// Each tab's content is wrapped in an auto-scrolling ScrollViewer. The inner StackPanel is
    /// returned so callers can add fields to it.
    /// </summary>
    static StackPanel Page(TabControl tabs,string name){var panel=new StackPanel{Margin=new Thickness(18)};tabs.Items.Add(new TabItem{Header=name,Content=new ScrollViewer{Content=panel,VerticalScrollBarVisibility=ScrollBarVisibility.Auto}});return panel;}
    static void Field(Panel panel,string label,Control input){panel.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,12,0,6),TextWrapping=TextWrapping.Wrap});panel.Children.Add(input);}
    static void Note(Panel panel,string text)=>panel.Children.Add(new TextBlock{Text=text,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,14,0,0)});
    /// <summary>
    /// The button is disabled while its action runs, which stops a double click from sending the
    /// command twice. Any exception's message goes to the status line, and the finally block always
    /// re-enables the button.
    /// </summary>
    void Buttons(Panel panel,params (string Text,Func<Task> Run)[] actions){var row=new WrapPanel{Margin=new Thickness(0,14,0,8)};panel.Children.Add(row);foreach(var action in actions){var button=new Button{Content=action.Text,Margin=new Thickness(0,0,8,8)};row.Children.Add(button);button.Click+=async(_,_)=>{button.IsEnabled=false;try{await action.Run();}catch(Exception exception){status.Text=exception.Message;}finally{button.IsEnabled=true;}};}}
    /// <summary>
    /// Columns whose property name appears in the fixed list become checkbox columns; all others
    /// are text. Bindings are by property name string, so a column whose name does not match a row
    /// property stays blank.
    /// </summary>
    static DataGrid Table(params (string Header,string Property)[] columns){var grid=new DataGrid{Height=240,IsReadOnly=true,AutoGenerateColumns=false,CanUserAddRows=false,SelectionMode=DataGridSelectionMode.Single,Margin=new Thickness(0,12,0,0)};foreach(var column in columns)if(column.Property is "Online"or"Owned"or"Files"or"Favorite"or"Permanent"or"Control"or"Revoked")grid.Columns.Add(new DataGridCheckBoxColumn{Header=column.Header,Binding=new System.Windows.Data.Binding(column.Property),Width=DataGridLength.Auto});else grid.Columns.Add(new DataGridTextColumn{Header=column.Header,Binding=new System.Windows.Data.Binding(column.Property),Width=DataGridLength.Auto});return grid;}
}
