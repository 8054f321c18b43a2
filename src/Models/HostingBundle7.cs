/*
 * Describes the x86 .NET 7 Server Hosting bundle: the registry key that marks it as installed, its
 * installer file name and its download address.
 */
namespace PelsaRel.Models
{
    public class HostingBundle7 : Runtime
    {
        public HostingBundle7()
        {
            RegistryPath = @"SOFTWARE\WOW6432Node\Microsoft\Updates\.NET\Microsoft .NET 7.0.14 - Windows Server Hosting (x86)";
            FileName = "dotnet-hosting-7.0.14-win.exe";
            DownloadUrl = "https://dotnetcli.azureedge.net/dotnet/aspnetcore/Runtime/7.0.14/" + FileName;
        }
    }
}
