/*
 * Per-execution bundle that BasePlugin fills with the execution context, tracing service,
 * organization service and service provider before calling ExecutePlugin. It adds shortcuts for
 * tracing and for reading inputs and writing outputs.
 */
using System;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.Cartographer.Plugins
{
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
            // A missing parameter yields default(T). A stored value of another type makes the cast
            // throw InvalidCastException.
            if (ExecutionContext.InputParameters.Contains(name))
                return (T)ExecutionContext.InputParameters[name];

            return default(T);
        }

        public void SetOutputParameter(string name, object value)
        {
            // Indexer assignment adds the named output or overwrites an existing one.
            ExecutionContext.OutputParameters[name] = value;
        }
    }
}
