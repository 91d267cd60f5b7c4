using System;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using Xunit;

// The package's log and the stand-in's standard error are read through Console, which is shared.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PSPackage.Tests
{
    /// <summary>
    /// Each test's own organization: a new organization file with the given object type codes,
    /// records made through the connection, and the package joined to it as the host does.
    /// </summary>
    internal static class Organization
    {
        public static CrmServiceClient Create(params string[] entitiesWithTypeCodes)
        {
            var codes = string.Join(",", entitiesWithTypeCodes.Select((name, i) => $"\"{name}\":{10000 + i}"));
            var file = Path.Combine(Path.GetTempPath(), "psp-" + Guid.NewGuid() + ".json");
            File.WriteAllText(file, "{\"objectTypeCodes\":{" + codes + "},\"records\":[]}");
            return new CrmServiceClient("Url=" + file);
        }

        public static Guid Add(this IOrganizationService service, string entity, params (string Name, object Value)[] attributes)
        {
            var record = new Entity(entity);
            foreach (var attribute in attributes)
            {
                record[attribute.Name] = attribute.Value;
            }
            return service.Create(record);
        }

        public static Entity Get(this IOrganizationService service, string entity, Guid id)
        {
            return service.Retrieve(entity, id, new ColumnSet(true));
        }

        public static DataCollection<Entity> All(this IOrganizationService service, string entity)
        {
            return service.RetrieveMultiple(new QueryExpression(entity) { ColumnSet = new ColumnSet(true) }).Entities;
        }

        /// <summary>An enabled plug-in step on the entity, as the upgrade utility finds them.</summary>
        public static Guid AddPluginStep(this IOrganizationService service, string entity)
        {
            var code = ((Microsoft.Xrm.Sdk.Messages.RetrieveEntityResponse)service.Execute(new Microsoft.Xrm.Sdk.Messages.RetrieveEntityRequest { LogicalName = entity })).EntityMetadata.ObjectTypeCode.Value;
            var filter = service.Add("sdkmessagefilter", ("primaryobjecttypecode", code));
            return service.Add("sdkmessageprocessingstep", ("name", entity + " step"), ("stage", 20), ("sdkmessagefilterid", new EntityReference("sdkmessagefilter", filter)));
        }

        public static void AddSolution(this IOrganizationService service, string uniqueName, string version)
        {
            service.Add("solution", ("uniquename", uniqueName), ("version", version));
        }

        /// <summary>The package found through its MEF export, joined to the organization and initialized.</summary>
        public static ImportExtension Package(CrmServiceClient service)
        {
            var container = new CompositionContainer(new AssemblyCatalog(typeof(PackageTemplate).Assembly));
            var package = (ImportExtension)container.GetExportedValue<IImportExtensions>();
            package.CrmSvc = service;
            package.PackageLog = new TraceLogger();
            package.InitializeCustomExtension();
            return package;
        }

        /// <summary>What the action writes to standard output and standard error.</summary>
        public static (string Out, string Error) Capture(Action action)
        {
            var (oldOut, oldError) = (Console.Out, Console.Error);
            var (output, error) = (new StringWriter(), new StringWriter());
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(oldOut);
                Console.SetError(oldError);
            }
            return (output.ToString(), error.ToString());
        }
    }
}
