using System;
using System.Collections.Concurrent;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml.Linq;

namespace Torritix.Obviria.ServiceShell.Core
{
    /// <summary>
    /// The client endpoints of the application's config file, one factory per name.
    /// </summary>
    public static class ServiceFactoryPool
    {
        private static readonly ConcurrentDictionary<string, ServiceFactory> _Factories = new ConcurrentDictionary<string, ServiceFactory>();

        public static ServiceFactory Get(string name)
        {
            return _Factories.GetOrAdd(name, Load);
        }

        /// <summary>
        /// Reads the endpoint from system.serviceModel/client; its binding is basicHttpBinding with
        /// the endpoint's bindingConfiguration, if any.
        /// </summary>
        private static ServiceFactory Load(string name)
        {
            var endpoint = XDocument.Load(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile).Root
                .Element("system.serviceModel").Element("client").Elements("endpoint")
                .First(e => (string)e.Attribute("name") == name);
            var configuration = (string)endpoint.Attribute("bindingConfiguration");
            var binding = string.IsNullOrEmpty(configuration) ? new BasicHttpBinding() : new BasicHttpBinding(configuration);
            return new ServiceFactory(binding, (string)endpoint.Attribute("address"));
        }
    }

    /// <summary>
    /// A named endpoint serving several contracts, each at its base address + "/" + the contract's name.
    /// </summary>
    public sealed class ServiceFactory
    {
        private readonly Binding _binding;
        private readonly string _address;

        internal ServiceFactory(Binding binding, string address)
        {
            _binding = binding;
            _address = address;
        }

        internal ChannelFactory<T> Create<T>()
        {
            return new ChannelFactory<T>(_binding, new EndpointAddress(_address + "/" + typeof(T).Name));
        }
    }
}
