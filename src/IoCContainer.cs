/*
 * Adapts a Unity container to Web API dependency resolution. IoCContainer resolves from the root
 * container, and each BeginScope gives a ScopeContainer over a new child container. Both turn
 * Unity failures into null or an empty list, so Web API falls back to its own default services.
 */
using System;
using System.Collections.Generic;
using System.Web.Http.Dependencies;
using Microsoft.Practices.Unity;

namespace BxServiceBroker
{
    /// <summary>Web API dependency scope over a Unity container: null for what Unity cannot build.</summary>
    public class ScopeContainer : IDependencyScope
    {
        protected IUnityContainer container;

        public ScopeContainer(IUnityContainer container)
        {
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            // Unregistered interfaces and abstract types give null without asking Unity, which
            // cannot construct them.
            if ((serviceType.IsInterface || serviceType.IsAbstract) && !container.IsRegistered(serviceType))
                return null;
            try
            {
                return container.Resolve(serviceType);
            }
            catch (ResolutionFailedException)
            {
                // Concrete types that Unity fails to build also give null.
                return null;
            }
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            try
            {
                return container.ResolveAll(serviceType);
            }
            catch (ResolutionFailedException)
            {
                return new List<object>();
            }
        }

        public void Dispose()
        {
            // Disposes the wrapped container: the child for a scope, the root for the resolver.
            container.Dispose();
        }
    }

    /// <summary>Web API dependency resolver over the Unity container; BeginScope gives a child container.</summary>
    public class IoCContainer : ScopeContainer, System.Web.Http.Dependencies.IDependencyResolver
    {
        public IoCContainer(IUnityContainer container)
            : base(container)
        {
        }

        public IDependencyScope BeginScope()
        {
            return new ScopeContainer(container.CreateChildContainer());
        }
    }
}
