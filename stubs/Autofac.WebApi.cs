// Stand-in for Autofac.WebApi2 (Autofac.Integration.WebApi) over the real Autofac 4.9.4: controller registration and the request-scoped resolver.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Web.Http.Controllers;
using System.Web.Http.Dependencies;
using Autofac.Builder;
using Autofac.Core.Lifetime;
using Autofac.Features.Scanning;

namespace Autofac.Integration.WebApi
{
    public static class RegistrationExtensions
    {
        public static IRegistrationBuilder<object, ScanningActivatorData, DynamicRegistrationStyle> RegisterApiControllers(this ContainerBuilder builder, params Assembly[] controllerAssemblies)
        {
            return builder.RegisterAssemblyTypes(controllerAssemblies)
                .Where(t => typeof(IHttpController).IsAssignableFrom(t) && !t.IsAbstract && t.Name.EndsWith("Controller", StringComparison.Ordinal))
                .InstancePerRequest();
        }
    }

    public class AutofacWebApiDependencyScope : IDependencyScope
    {
        private readonly ILifetimeScope lifetimeScope;

        public AutofacWebApiDependencyScope(ILifetimeScope lifetimeScope)
        {
            this.lifetimeScope = lifetimeScope;
        }

        public object GetService(Type serviceType)
        {
            return lifetimeScope.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            if (!lifetimeScope.IsRegistered(serviceType))
            {
                return Enumerable.Empty<object>();
            }
            return ((IEnumerable<object>)lifetimeScope.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToList();
        }

        public void Dispose()
        {
            lifetimeScope.Dispose();
        }
    }

    public class AutofacWebApiDependencyResolver : IDependencyResolver
    {
        private readonly ILifetimeScope container;

        public AutofacWebApiDependencyResolver(ILifetimeScope container)
        {
            this.container = container;
        }

        public object GetService(Type serviceType)
        {
            return container.ResolveOptional(serviceType);
        }

        public IEnumerable<object> GetServices(Type serviceType)
        {
            if (!container.IsRegistered(serviceType))
            {
                return Enumerable.Empty<object>();
            }
            return ((IEnumerable<object>)container.Resolve(typeof(IEnumerable<>).MakeGenericType(serviceType))).ToList();
        }

        public IDependencyScope BeginScope()
        {
            return new AutofacWebApiDependencyScope(container.BeginLifetimeScope(MatchingScopeLifetimeTags.RequestLifetimeScopeTag));
        }

        public void Dispose()
        {
        }
    }
}
