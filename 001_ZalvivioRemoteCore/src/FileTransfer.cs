namespace Zalvivio.Remote.Core;

/// <summary>Metadados de um arquivo oferecido para entrega manual.</summary>
public sealed record FileOffer(string Id, string Name, long Size, string Sha256);

/// <summary>Progresso não sensível emitido durante entrega ou recepção de arquivo.</summary>
public sealed record FileTransferProgress(string Name, long Completed, long Total, bool Incoming);
