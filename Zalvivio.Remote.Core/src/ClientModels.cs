using System;
using System.Text.Json.Serialization;

namespace Zalvivio.Remote.Core;

public sealed record HistoryInfo(string Id, string DeviceId, string UserEmail, string Mode,
    string Started, string Ended, string Result)
{
    /// <summary>
    /// Computed on each read from the Started and Ended strings rather than stored.
    /// </summary>
    public string Duration
    {
        get
        {
            // If either timestamp fails to parse, such as an empty Ended while a session is still
            // open, the span is treated as still in progress.
            if (!DateTimeOffset.TryParse(Started, out var start) ||
                !DateTimeOffset.TryParse(Ended, out var end)) return "Em andamento";
            // Whole days count into the hours, so a 26-hour span shows as 26:00:00.
            var span = end - start;
            // Minutes and seconds come from the span's own components, so a 90-minute span renders
            // as 01:30:00.
            return $@"{(int)span.TotalHours:00}:{span:mm\:ss}";
        }
    }
    /// <summary>
    /// Any value other than "permanent", including null, displays as assisted.
    /// </summary>
    public string DisplayMode => Mode == "permanent" ? "Permanente" : "Assistido";
    /// <summary>
    /// Unrecognized result codes fall through and are shown verbatim.
    /// </summary>
    public string DisplayResult => Result switch
    {
        "requested" => "Solicitado",
        "authorized" => "Em sessão",
        "completed" => "Concluído",
        "not_authorized" => "Não autorizado",
        "interrupted" => "Interrompido",
        _ => Result
    };
}

public sealed record GrantInfo(string Email, string RequesterDevice, bool Control, bool Files, bool Permanent);
public sealed record FavoriteRequest(string DeviceId, string Alias, bool Favorite);
public sealed record PasswordChange(string Current, string NewPassword);
public sealed record InvitationRequest(string Email);
public sealed record MemberRequest(string Email, bool Enabled);
/// <summary>
/// With no arguments this grants control but not file access.
/// </summary>
public sealed record PermissionSet(bool Control = true, bool Files = false);
