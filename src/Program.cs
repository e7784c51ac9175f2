/*
 * Runs the Windows service, passing on the arguments the installer registered.
 */
using System.ServiceProcess;

namespace Dorbera.Tecnologia.EscalaSwarm
{
  internal static class Program
  {
    private static void Main(string[] args)
    {
      ServiceBase.Run(new ServiceBase[] { new Service(args) });
    }
  }
}
