/*
 * Describes the x86 .NET 6 Server Hosting bundle: the registry key that marks it as installed, its
 * installer file name and its download address.
 */
namespace PelsaRel.Models
{
    public class HostingBundle6 : Runtime
    {
        public HostingBundle6()
        {
            RegistryPath = @"SOFTWARE\WOW6432Node\Microsoft\Updates\.NET\Microsoft .NET 6.0.15 - Windows Server Hosting (x86)";
            FileName = "dotnet-hosting-6.0.15-win.exe";
            DownloadUrl = "https://dotnetcli.azureedge.net/dotnet/aspnetcore/Runtime/6.0.15/" + FileName;
        }
    }
}
