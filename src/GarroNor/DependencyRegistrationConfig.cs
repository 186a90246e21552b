using Autofac;
using Autofac.Integration.WebApi;
using System.Reflection;
using System.Web.Http;
using ELLERIXChat.Contract;
using ELLERIXChat.Data;

namespace GarroNor
{
    public static class DependencyRegistrationConfig
    {
        public static void Register(HttpConfiguration config)
        {
            //Create the container builder
            var builder = new ContainerBuilder();
            //Register the Web API controllers.
            builder.RegisterApiControllers(Assembly.GetExecutingAssembly());
            //Register dependencies in controllers
            builder.RegisterType<UserRepository>().As<IUserRepository>().InstancePerRequest();
            // Repositories are scoped per request, so one instance is shared within a request, and
            // resolving them outside a Web API request scope throws.
            builder.RegisterType<APIInternalRepository>().As<IAPIInternalRepository>().InstancePerRequest();
            builder.RegisterType<ChatRepository>().As<IChatRepository>().InstancePerRequest();

            //Set the dependency resolver to be Autofac.
            var container = builder.Build();
            // From here on, controllers and their repositories are resolved through this
            // container.
            config.DependencyResolver = new AutofacWebApiDependencyResolver(container);
        }
    }
}
