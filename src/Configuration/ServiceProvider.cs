/*
 * A small dependency-injection container. GetService returns the first held object that is an
 * instance of the requested type; otherwise it builds one by reflection, resolving each
 * constructor parameter through GetService, and keeps it so later requests share it. The provider
 * holds itself first, so a request for IServiceProvider returns the provider.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace cil2as.Configuration
{
	public class ServiceProvider : IServiceProvider
	{
		private readonly List<object> _services = new List<object>();

		public ServiceProvider(params object[] initialBindings)
		{
			_services.Add(this);
			_services.AddRange(initialBindings);
		}

		public void AddService(object service)
		{
			_services.Add(service);
		}

		public object GetService(Type serviceType)
		{
			var service = ExistingServiceOf(serviceType);
			if (service != null) return service;
			var newService = Activate(serviceType);
			_services.Add(newService);
			return newService;
		}

		private object Activate(Type serviceType)
		{
			return Activator.CreateInstance(serviceType, GetDependenciesOf(serviceType));
		}

		private object[] GetDependenciesOf(Type serviceType)
		{
            // The public constructor with the most parameters is used. A type with none, such as
            // an unbound interface, fails here.
            var constructor = serviceType.GetConstructors().OrderByDescending(c => c.GetParameters().Length).FirstOrDefault();
            if (constructor == null)
                throw new InvalidOperationException(serviceType + " has no constructors!");
            try
            {
                return constructor.GetParameters().Select(p => GetService(p.ParameterType)).ToArray();
            }
            catch (InvalidOperationException ex)
            {
                throw new InvalidOperationException("Failed to resolve dependencies of " + serviceType, ex);
            }
		}

		private object ExistingServiceOf(Type serviceType)
		{
			// First match wins, so an earlier binding shadows later ones of a shared base type.
			return _services.FirstOrDefault(serviceType.IsInstanceOfType);
		}
	}
}
