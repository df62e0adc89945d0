using System.Threading.Channels;

namespace Zalvivio.Remote.Core;

/// <summary>Informações não sensíveis de um monitor disponível no host.</summary>
public sealed record MonitorInfo(
    int Index,
    string Name,
    int Left,
    int Top,
    int Width,
    int Height,
    bool Primary);
