/*
 * Describes the x64 .NET 8 runtime: where to check for it in the registry, the installer file name
 * and its download URL. IsInstalledVersion reports whether the installed host version is 8.
 */
using Microsoft.Win32;
using System;

namespace PelsaRel.Models
{
    public class RuntimeNet8 : Runtime
    {
        public RuntimeNet8() : base()
        {
            // The registry path looks under the x64 installed-versions node, which the x64 installer
            // writes.
            RegistryPath = @"SOFTWARE\dotnet\Setup\InstalledVersions\x64\sharedhost";
            FileName = "dotnet-runtime-8.0.10-win-x64.exe";
            DownloadUrl = $"https://download.visualstudio.microsoft.com/download/pr/f55ed80e-ba58-4ac8-a2b3-f2227cd628de/6fabf1c613cf9386d14ddbaaca1a5eb8/{FileName}";
        }

        public override bool IsInstalledVersion()
        {
            using (RegistryKey? key = Registry.LocalMachine.OpenSubKey(RegistryPath))
            {
                // Reads "Version" under HKLM. "8.0.10" gives true, and a missing key or value
                // gives false.
                return key?.GetValue("Version")?.ToString()?.StartsWith("8") ?? false;
            }
        }
    }
}
