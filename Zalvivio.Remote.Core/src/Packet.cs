/*
 * One immutable record carries every message kind, with unused fields left at their defaults.
 */
namespace Zalvivio.Remote.Core;

public sealed record Packet(string Kind, string Target = "", string Session = "", string Text = "", string Data = "", string UserId = "", string UserName = "", bool Permanent = false, bool CanControl = true, bool CanFiles = true, string UserRole = "");
