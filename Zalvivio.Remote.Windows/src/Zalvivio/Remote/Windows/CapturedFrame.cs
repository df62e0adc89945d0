using System.Drawing;

namespace Zalvivio.Remote.Windows;

/// <summary>One captured screen: a base64 PNG, and the changed rectangle when it is a region.</summary>
internal sealed record CapturedFrame(string Image, Rectangle? Region);
