/*
 * Gives each deriving Dataverse plugin a single entry point. Execute resolves the execution
 * context, tracing service and organization service from the platform's service provider, bundles
 * them into a PluginContext and passes it to the subclass's ExecutePlugin, which reads inputs and
 * writes outputs through that context. Exceptions thrown by ExecutePlugin leave Execute only as
 * InvalidPluginExecutionException.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.Core.Plugins
{
    /// <summary>
    /// Base class for Dataverse plugins with common helpers
    /// </summary>
    public abstract class BasePlugin : IPlugin
    {
        protected abstract void ExecutePlugin(PluginContext ctx);

        public void Execute(IServiceProvider serviceProvider)
        {
            var executionContext = (IPluginExecutionContext)serviceProvider.GetService(typeof(IPluginExecutionContext));
            var tracing = (ITracingService)serviceProvider.GetService(typeof(ITracingService));
            var serviceFactory = (IOrganizationServiceFactory)serviceProvider.GetService(typeof(IOrganizationServiceFactory));
            // Created for the context's UserId, so calls made through ctx.Service run under that
            // user's identity.
            var service = serviceFactory.CreateOrganizationService(executionContext.UserId);

            var ctx = new PluginContext
            {
                ExecutionContext = executionContext,
                TracingService = tracing,
                Service = service,
                ServiceProvider = serviceProvider
            };

            try
            {
                ExecutePlugin(ctx);
            }
            catch (InvalidPluginExecutionException)
            {
                // Intentionally thrown by plugin business logic (e.g. validation,
                // permission checks) — let it propagate untouched so the platform
                // surfaces the original message to the user.
                throw;
            }
            catch (Exception ex)
            {
                // The full exception, stack included, goes only to the trace log. The user sees
                // the plugin's type name and the inner message, and the original exception is kept
                // as InnerException.
                tracing.Trace("Unhandled exception: {0}", ex.ToString());
                throw new InvalidPluginExecutionException($"An error occurred in {GetType().Name}: {ex.Message}", ex);
            }
        }
    }

    /// <summary>
    /// Context for plugin execution with helper properties
    /// </summary>
    public class PluginContext
    {
        public IPluginExecutionContext ExecutionContext { get; set; }
        public ITracingService TracingService { get; set; }
        public IOrganizationService Service { get; set; }
        public IServiceProvider ServiceProvider { get; set; }

        public void Trace(string message)
        {
            TracingService.Trace(message);
        }

        public void Trace(string format, params object[] args)
        {
            TracingService.Trace(format, args);
        }

        public T GetInputParameter<T>(string name)
        {
            // A missing name returns default(T), e.g. null or 0, which looks the same as a value
            // that was set to that default. A present value of another type throws
            // InvalidCastException.
            if (ExecutionContext.InputParameters.Contains(name))
            {
                return (T)ExecutionContext.InputParameters[name];
            }
            return default(T);
        }

        public void SetOutputParameter(string name, object value)
        {
            // Assigns through the indexer, so writing the same name twice keeps only the last
            // value.
            ExecutionContext.OutputParameters[name] = value;
        }
    }
}
