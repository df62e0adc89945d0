namespace Zalvivio.Remote.Core;

/// <summary>Conta do usuário.</summary>
public sealed record AccountInfo(
    string Id, string Tenant, string Email, string Name, string Role,
    int Version = 0);

/// <summary>Credenciais para entrar ou criar conta.</summary>
public sealed record Credentials(string Email, string Password, string Name = "", string Invitation = "");

/// <summary>Resposta de login ou criação de conta.</summary>
public sealed record AccountReply(bool Success, string Error = "", string Json = "");

/// <summary>Pedido de acesso a um aparelho.</summary>
public sealed record GrantRequest(
    string DeviceId, string Email, string RequesterDevice = "",
    bool Control = true, bool Files = false, bool Permanent = false);

/// <summary>Aparelho visível na lista do cliente.</summary>
public sealed record DeviceInfo(
    string Id, string Name, bool Online, bool Owned,
    bool Control, bool Files, bool Permanent, bool Favorite, string Alias,
    bool Revoked = false);
