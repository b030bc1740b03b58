using System;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// Calls the service contract T through a named endpoint.
    /// </summary>
    public class ServiceHandler<T> where T : class
    {
        private readonly ServiceFactory _factory;

        public ServiceHandler(ServiceFactory factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// Runs the command on a new channel, up to <paramref name="attempts"/> times until one
        /// succeeds; the last failure is rethrown.
        /// </summary>
        public void ExecuteCommand(Action<T> command, int attempts)
        {
            for (var attempt = 1; ; attempt++)
            {
                var channelFactory = _factory.Create<T>();
                try
                {
                    command(channelFactory.CreateChannel());
                    channelFactory.Close();
                    return;
                }
                catch (Exception)
                {
                    channelFactory.Abort();
                    if (attempt >= attempts)
                        throw;
                }
            }
        }
    }
}
