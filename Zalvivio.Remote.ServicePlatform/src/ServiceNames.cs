/*
 * Fixes the service name, display name and pipe name, and the data and install folders under the
 * common application data and Program Files folders. ServiceConfiguration is a record whose server
 * and certificate pin default to empty strings.
 */
namespace Zalvivio.Remote.ServicePlatform;

public static class ServiceNames
{
    public const string Name = "ZalvivioRemote";
    public const string Display = "Zalvivio Remote Service";
    public const string Pipe = "Zalvivio.Remote.Service.v1";
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Zalvivio", "Remote", "Service");
    public static string InstallRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Zalvivio", "Remote", "Service");
}
public sealed record ServiceConfiguration(string OwnerSid, string Server = "", string CertificatePin = "");
