/*
 * Opens a host for the Windows management service and one for the update service, and prints each
 * endpoint's address. It then waits for console input and closes both hosts.
 */
using System;
using System.ServiceModel;
using Torritix.Obviria.Update.Operations;
using Torritix.Obviria.WindowsManagement;

namespace Torritix.Obviria.ServiceShell
{
    /// <summary>
    /// Hosts the services on the endpoints of the program's config until Enter.
    /// </summary>
    internal static class ServiceHosting
    {
        public static void Run()
        {
            var hosts = new[] { new ServiceHost(typeof(WindowsManagementService)), new ServiceHost(typeof(UpdateService)) };
            foreach (var host in hosts)
            {
                host.Open();
                foreach (var endpoint in host.Description.Endpoints)
                {
                    Console.WriteLine("Serving " + endpoint.Address);
                }
            }

            Console.WriteLine("Press Enter to stop.");
            // ReadLine also returns, with null, at end of input, so redirected or closed input
            // stops hosting at once.
            Console.ReadLine();
            foreach (var host in hosts)
            {
                host.Close();
            }
        }
    }
}
