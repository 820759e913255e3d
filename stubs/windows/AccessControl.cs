// Stand-in for the Windows file access-control types (System.Security.AccessControl,
// FileInfo.SetAccessControl and FileInfo.Create), compiled only when the build is not on Windows,
// where .NET throws PlatformNotSupportedException for them. A file whose rules are protected and
// grant only the current user gets owner-only permissions (0600).
using System.Security.Principal;

namespace System.Security.AccessControl
{
    public enum AccessControlType { Allow, Deny }

    [Flags]
    public enum FileSystemRights { FullControl = 0x1F01FF }

    public sealed class FileSystemAccessRule(string identity, FileSystemRights rights, AccessControlType type)
    {
        public string Identity { get; } = identity;
        public FileSystemRights Rights { get; } = rights;
        public AccessControlType Type { get; } = type;
    }

    public sealed class FileSecurity
    {
        internal readonly List<FileSystemAccessRule> Rules = [];
        internal bool Protected;

        public void SetAccessRuleProtection(bool isProtected, bool preserveInheritance) => Protected = isProtected;
        public void AddAccessRule(FileSystemAccessRule rule) => Rules.Add(rule);
    }
}

namespace System.IO
{
    using System.Security.AccessControl;

    public static class FileSystemAclExtensions
    {
        public static void SetAccessControl(this FileInfo file, FileSecurity security)
        {
            if (OwnerOnly(security))
                File.SetUnixFileMode(file.FullName, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        }

        /// <summary>A new file whose rules grant only the current user is created owner-only.</summary>
        public static FileStream Create(this FileInfo file, FileMode mode, FileSystemRights rights, FileShare share, int bufferSize, FileOptions options, FileSecurity security) =>
            new(file.FullName, new FileStreamOptions
            {
                Mode = mode, Access = FileAccess.ReadWrite, Share = share, BufferSize = bufferSize, Options = options,
                UnixCreateMode = OwnerOnly(security) ? UnixFileMode.UserRead | UnixFileMode.UserWrite : null,
            });

        static bool OwnerOnly(FileSecurity security)
        {
            var user = WindowsIdentity.GetCurrent().User;
            return security.Protected && security.Rules.Count > 0 && security.Rules.TrueForAll(rule =>
                rule.Identity == user && rule.Type == AccessControlType.Allow && rule.Rights == FileSystemRights.FullControl);
        }
    }
}
