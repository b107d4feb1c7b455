/*
 * Provides two self-host configuration pieces. The resolver reports the default assemblies plus
 * the module assemblies, so Web API finds controllers in modules loaded from elsewhere. The
 * configuration subclass turns on transport security for https addresses so SSL listening works.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using System.Reflection;
using System.Windows.Forms;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.SelfHost;
using System.Web.Http.SelfHost.Channels;

namespace BxServiceBroker
{
    // setup new assemblyReference list from Default and additional , which are found in monitored locations

    internal class CustomAssembliesResolver : DefaultAssembliesResolver
    {
        private List<Assembly> myAssemblies;

        // list should also contain the default assemblies
        // init: first fill in the default assemblies, then add the new ones
        public CustomAssembliesResolver(List<Assembly> assemblies)
        {
            // base.GetAssemblies is read once, here, so assemblies loaded into the AppDomain later
            // are only included if they are in the module list.
            myAssemblies = new List<Assembly>(base.GetAssemblies());

            foreach (Assembly a in assemblies)
            {
                // Skips module assemblies that are already among the defaults, so no assembly is
                // listed twice.
                if (!myAssemblies.Contains(a))
                {
                    myAssemblies.Add(a);
                }
            }
        }

        public override ICollection<Assembly> GetAssemblies()
        {
            // Returns the same list instance on every call.
            return myAssemblies;
        }
    }


    // Selfhost WebServer uses HTTPBinding legacy, which does not support ssl through *:443
    // this Subclasses remedies the issue by setting transport security for https addresses
    public class CustomHttpSelfHostConfiguration : HttpSelfHostConfiguration
    {
        public CustomHttpSelfHostConfiguration(string baseAddress)
            : base(baseAddress)
        {
        }
        public CustomHttpSelfHostConfiguration(Uri baseAddress)
            : base(baseAddress)
        {
        }

        protected override System.ServiceModel.Channels.BindingParameterCollection OnConfigureBinding(System.Web.Http.SelfHost.Channels.HttpBinding httpBinding)
        {
            // Case-insensitive through ToLower. Plain http bindings are left unchanged.
            if (httpBinding.Scheme.ToLower() == "https")
            {
                httpBinding.Security.Mode = HttpBindingSecurityMode.Transport;
            }

            return base.OnConfigureBinding(httpBinding);
        }
    }
}
