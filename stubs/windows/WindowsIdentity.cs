// Stand-in for System.Security.Principal.WindowsIdentity, compiled only when the build is not on
// Windows. User names the account this process runs as.
namespace System.Security.Principal;

public sealed class WindowsIdentity
{
    public string User { get; } = Environment.UserName;

    public static WindowsIdentity GetCurrent() => new();
}
