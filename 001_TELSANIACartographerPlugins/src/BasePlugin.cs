/*
 * Base class for plugins. Execute resolves the execution context, the tracing service and an
 * organization service acting as the calling user, and bundles them with the service provider in a
 * PluginContext. It then hands that bundle to the subclass's ExecutePlugin. Any failure inside
 * ExecutePlugin reaches the platform as an InvalidPluginExecutionException.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.Cartographer.Plugins
{
    public abstract class BasePlugin : IPlugin
    {
        protected abstract void ExecutePlugin(PluginContext ctx);

        public void Execute(IServiceProvider serviceProvider)
        {
            var executionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var trace = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var factory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // The service runs as the context's UserId, so subclass calls carry that user's
            // identity.
            var service = factory.CreateOrganizationService(executionContext.UserId);

            var ctx = new PluginContext
            {
                ExecutionContext = executionContext,
                TracingService = trace,
                Service = service,
                ServiceProvider = serviceProvider
            };

            // Only ExecutePlugin is guarded, so errors while resolving services above propagate
            // unwrapped.
            try
            {
                ExecutePlugin(ctx);
            }
            catch (InvalidPluginExecutionException)
            {
                // This is already the platform's error type, so it is rethrown with its own
                // message and stack.
                throw;
            }
            catch (Exception ex)
            {
                trace.Trace("Unhandled exception: {0}", ex.ToString());
                // The wrapped message names the concrete subclass through GetType, and the
                // original exception is kept as the inner exception.
                throw new InvalidPluginExecutionException("An error occurred in " + GetType().Name + ": " + ex.Message, ex);
            }
        }
    }
}
