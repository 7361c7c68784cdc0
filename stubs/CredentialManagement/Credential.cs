// Stand-in for the CredentialManagement package (not served): the Credential members CloudService calls.
// On Windows it reads the Windows Credential Manager through Meziantou.Framework.Win32.CredentialManager;
// elsewhere there is no credential store, so Load finds nothing.
using System;
using Meziantou.Framework.Win32;

namespace CredentialManagement
{
    public enum CredentialType
    {
        Generic = 1,
        DomainPassword = 2
    }

    public class Credential : IDisposable
    {
        public string Target { get; set; }

        public CredentialType Type { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool Load()
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(Target))
                return false;

            var stored = CredentialManager.ReadCredential(Target);
            if (stored == null)
                return false;

            Username = stored.UserName;
            Password = stored.Password;
            return true;
        }

        public void Dispose()
        {
            Password = null;
        }
    }
}
