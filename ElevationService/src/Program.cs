using System.ServiceProcess;

namespace ElevationService
{
    internal static class Program
    {
        private static void Main()
        {
            ServiceBase.Run(new Service());
        }
    }
}
