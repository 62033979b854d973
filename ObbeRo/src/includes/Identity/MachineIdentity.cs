/*
 * Gives this machine two identifiers, both read from the 64-bit view of the local-machine
 * registry. One is an installation ID that this code creates and stores encrypted with DPAPI at
 * machine scope; the other is the Windows MachineGuid. InstallationId stays null until
 * CreateInstallationIdIfMissing has stored a value. Both readers return null instead of throwing,
 * so callers must check for null. ForThisMachine returns this Windows implementation behind
 * IMachineIdentity.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using ObbeRo.Core.Identity;

namespace ObbeRo.includes.Identity
{
    static class MachineIdentity
    {
        internal static IMachineIdentity ForThisMachine()
        {
            return new WindowsMachineIdentity();
        }
    }

    class WindowsMachineIdentity : IMachineIdentity
    {
        const string IdentityKeyName = @"SOFTWARE\Evrara\GARNOTIA\Identity";
        const string InstallationIdValueName = "InstallationId";
        const string CryptographyKeyName = @"SOFTWARE\Microsoft\Cryptography";
        const string MachineGuidValueName = "MachineGuid";

        /// <summary>
        /// The value is not cached, so each access opens the registry and decrypts again.
        /// </summary>
        public string InstallationId => ReadInstallationId();

        public string MachineId => ReadMachineGuid();

        public void CreateInstallationIdIfMissing()
        {
            using (var localMachine = OpenLocalMachine())
            using (var key = localMachine.CreateSubKey(IdentityKeyName, writable: true))
            {
                // An existing value is never overwritten. If it decrypts to a well-formed ID the
                // method returns; otherwise it throws instead of replacing the value.
                if (key.GetValue(InstallationIdValueName) != null)
                {
                    if (ReadInstallationId() != null)
                    {
                        return;
                    }
                    throw new InvalidOperationException("The stored installation ID cannot be read.");
                }

                // The ID is encoded as ASCII to match the decoding in ReadInstallationId.
                var id = InstallationIdFormat.Create();
                // With LocalMachine scope, any account on this machine can decrypt the bytes, but
                // they cannot be decrypted on a different machine.
                var protectedBytes = ProtectedData.Protect(
                    Encoding.ASCII.GetBytes(id),
                    optionalEntropy: null,
                    scope: DataProtectionScope.LocalMachine);
                key.SetValue(InstallationIdValueName, protectedBytes, RegistryValueKind.Binary);
            }
        }

        private static string ReadInstallationId()
        {
            try
            {
                using (var localMachine = OpenLocalMachine())
                using (var key = localMachine.OpenSubKey(IdentityKeyName))
                {
                    // The as cast gives null when the key is missing, the value is missing or the
                    // value is not binary. All three cases read as "no ID".
                    var protectedBytes = key?.GetValue(InstallationIdValueName) as byte[];
                    if (protectedBytes == null)
                    {
                        return null;
                    }

                    var unprotected = ProtectedData.Unprotect(
                        protectedBytes,
                        optionalEntropy: null,
                        scope: DataProtectionScope.LocalMachine);
                    var id = Encoding.ASCII.GetString(unprotected);
                    // A decrypted string that fails the format check is treated the same as no ID.
                    return InstallationIdFormat.IsWellFormed(id) ? id : null;
                }
            }
            catch (Exception)
            {
                // Decryption and access errors also return null, so callers cannot tell a missing
                // ID from an unreadable one.
                return null;
            }
        }

        static string ReadMachineGuid()
        {
            try
            {
                using (var localMachine = OpenLocalMachine())
                using (var key = localMachine.OpenSubKey(CryptographyKeyName))
                {
                    var value = key?.GetValue(MachineGuidValueName) as string;
                    // Only a value that parses as a GUID is returned. The stored string is
                    // returned as it is, not reformatted.
                    return Guid.TryParse(value, out _) ? value : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        // 64-bit view always, so a 32-bit build looking for how
        // the identity is supposed to be stored will look in the same place.
        // CreateSubKey(write) and OpenSubKey(read) under the same base key.
        private static RegistryKey OpenLocalMachine()
        {
            return RegistryKey.OpenBaseKey(
                RegistryHive.LocalMachine,
                RegistryView.Registry64);
        }
    }
}
