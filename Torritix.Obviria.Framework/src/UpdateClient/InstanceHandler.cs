using System;
using Torritix.Obviria.ServiceShell.Core;
using Torritix.Obviria.Update;

namespace Torritix.Obviria.UpdateClient
{
    /// <summary>
    /// Calls the update service through the "UpdateService" client endpoint.
    /// </summary>
    public class InstanceHandler
    {
        private readonly ServiceHandler<IUpdateSvc> _handler;

        /// <summary>
        /// The update service is the same for every application, so the application info selects nothing.
        /// </summary>
        public InstanceHandler(ApplicationInfo appInfo)
        {
            _handler = new ServiceHandler<IUpdateSvc>(ServiceFactoryPool.Get("UpdateService"));
        }

        /// <summary>
        /// Runs the call up to <paramref name="attempts"/> times; the last failure is rethrown.
        /// </summary>
        public void ExecuteClient(Action<IUpdateSvc> call, int attempts)
        {
            _handler.ExecuteCommand(call, attempts);
        }
    }
}
