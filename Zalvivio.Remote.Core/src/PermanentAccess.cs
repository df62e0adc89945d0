using System.Security.Cryptography;
using System.Text.Json;

namespace Zalvivio.Remote.Core;

/// <summary>Autorização durável para uma máquina confiável.</summary>
/// <param name="Control">False concede visualização sem entrada.</param>
/// <param name="Files">False recusa arquivos.</param>
public sealed record PermanentAccess(
    string HostId,
    string UserId,
    string RequesterDevice,
    string Secret,
    bool Control = true,
    bool Files = false,
    string Server = "",
    string UserEmail = "");
