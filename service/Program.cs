using System.Threading;
using PelsaRel;

namespace CyviRelService
{
    /// <summary>
    /// Start of the updater (CyviRelService) and guardian (CyviRelGuardian) services: the first
    /// argument names the service whose body runs.
    /// </summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            var controller = new ServiceProcessController(args.Length > 0 ? args[0] : "CyviRelService");
            Thread.Sleep(Timeout.Infinite);
            System.GC.KeepAlive(controller);
        }
    }
}
