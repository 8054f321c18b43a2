/*
 * Describes the x86 .NET 5 Server Hosting bundle: the registry key that marks it as installed, its
 * installer file name and its download address.
 */
namespace PelsaRel.Models
{
    public class HostingBundle5 : Runtime
    {
        public HostingBundle5()
        {
            RegistryPath = @"SOFTWARE\WOW6432Node\Microsoft\Updates\.NET\Microsoft .NET 5.0.15 - Windows Server Hosting (x86)";
            FileName = "dotnet-hosting-5.0.15-win.exe";
            DownloadUrl = "https://dotnetcli.azureedge.net/dotnet/aspnetcore/Runtime/5.0.15/" + FileName;
        }
    }
}
