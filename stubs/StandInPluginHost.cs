// Stand-in for Dataverse's part in one plug-in run, which can't run here: the IServiceProvider that
// the platform hands to IPlugin.Execute, with the execution context, the tracing service and the
// organization service factory (which returns the stand-in organization).
using System;
using System.Collections.Generic;
using Microsoft.Xrm.Sdk;

namespace TELSANIA.StandIns
{
    /// <summary>
    /// Gives one plug-in run a context filled from name, value pairs and fixed values, and hands
    /// out that context, itself as tracer and factory, or null for any other service.
    /// </summary>
    public class StandInPluginHost : IServiceProvider, IOrganizationServiceFactory, ITracingService
    {
        private readonly StandInOrganization _organization;

        /// <summary>The inputs come as name, value pairs, as a caller of the custom action sets them.</summary>
        public StandInPluginHost(StandInOrganization organization, params object[] inputs)
        {
            _organization = organization;
            var parameters = new ParameterCollection();
            for (int i = 0; i < inputs.Length; i += 2)
                parameters[(string)inputs[i]] = inputs[i + 1];
            Context = new StandInExecutionContext(organization, parameters);
        }

        public StandInExecutionContext Context { get; }
        public ParameterCollection Outputs => Context.OutputParameters;
        public List<string> TraceLines { get; } = new List<string>();

        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(IPluginExecutionContext)) return Context;
            if (serviceType == typeof(ITracingService)) return this;
            if (serviceType == typeof(IOrganizationServiceFactory)) return this;
            return null;
        }

        public IOrganizationService CreateOrganizationService(Guid? userId)
        {
            return _organization;
        }

        /// <summary>Formats only when arguments are given: plug-ins also trace finished text with braces.</summary>
        public void Trace(string format, params object[] args)
        {
            TraceLines.Add(args == null || args.Length == 0 ? format : string.Format(format, args));
        }
    }

    public class StandInExecutionContext : IPluginExecutionContext
    {
        public StandInExecutionContext(StandInOrganization organization, ParameterCollection inputs)
        {
            InputParameters = inputs;
            UserId = InitiatingUserId = organization.UserId;
            OrganizationId = organization.OrganizationId;
            BusinessUnitId = organization.BusinessUnitId;
        }

        public ParameterCollection InputParameters { get; }
        public ParameterCollection OutputParameters { get; } = new ParameterCollection();
        public ParameterCollection SharedVariables { get; } = new ParameterCollection();
        public Guid UserId { get; }
        public Guid InitiatingUserId { get; }
        public Guid OrganizationId { get; }
        public Guid BusinessUnitId { get; }
        public int Stage => 30;
        public int Mode => 0;
        public int IsolationMode => 2;
        public int Depth => 1;
        public string MessageName => null;
        public string PrimaryEntityName => null;
        public Guid PrimaryEntityId => Guid.Empty;
        public string SecondaryEntityName => "none";
        public string OrganizationName => "standin";
        public Guid? RequestId => null;
        public Guid CorrelationId { get; } = Guid.NewGuid();
        public Guid OperationId { get; } = Guid.NewGuid();
        public DateTime OperationCreatedOn { get; } = DateTime.UtcNow;
        public bool IsExecutingOffline => false;
        public bool IsOfflinePlayback => false;
        public bool IsInTransaction => false;
        public EntityReference OwningExtension => null;
        public EntityImageCollection PreEntityImages { get; } = new EntityImageCollection();
        public EntityImageCollection PostEntityImages { get; } = new EntityImageCollection();
        public IPluginExecutionContext ParentContext => null;
    }
}
