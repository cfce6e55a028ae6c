/*
 * Runs svcJalmeLor as a Windows service; ServiceBase.Run blocks until it stops.
 */
using System.ServiceProcess;

namespace GarmeZo
{
    static class Program
    {
        static void Main()
        {
            ServiceBase.Run(new svcJalmeLor());
        }
    }
}
