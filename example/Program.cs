/*
 * Runs a package deployment from the command line. It connects with the first argument, loads the
 * package's IImportExtensions export through MEF, and gives it the connection and a TraceLogger.
 * It then calls initialize, before import, one upgrade migration step per solution and version
 * pair, and after primary import, in that order. Each step gets the version that the solution
 * record holds, and that record is then set to the new version. Exits 0 on success, 1 on any
 * exception and 2 on bad arguments.
 */
using System;
using System.ComponentModel.Composition.Hosting;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;

namespace PSPackage.Example
{
    /// <summary>
    /// Does the package host's part: finds the package through MEF, hands it a connection to an
    /// organization file and a log, and calls it at each stage of a deployment.
    /// Usage: &lt;organization file&gt; &lt;solution&gt; &lt;new version&gt; [&lt;solution&gt; &lt;new version&gt;]...
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The arguments are the organization file plus whole name and version pairs, so the
            // count must be odd and at least 3: 3 or 5 pass, while 4 leaves a solution without a
            // version.
            if (args.Length < 3 || args.Length % 2 == 0)
            {
                Console.Error.WriteLine("usage: <organization file> <solution> <new version> [<solution> <new version>]...");
                return 2;
            }

            try
            {
                var service = new CrmServiceClient("Url=" + args[0]);

                var catalog = new AssemblyCatalog(typeof(PackageTemplate).Assembly);
                var container = new CompositionContainer(catalog);
                // MEF throws unless exactly one export matches, and the cast fails unless that
                // export derives from ImportExtension.
                var package = (ImportExtension)container.GetExportedValue<IImportExtensions>();
                package.CrmSvc = service;
                package.PackageLog = new TraceLogger();
                Console.WriteLine(package.GetLongNameOfImport + ": " + package.GetImportPackageDescriptionText);

                package.InitializeCustomExtension();
                package.BeforeImportStage();

                // Odd indices hold solution unique names, each followed by its new version.
                for (int i = 1; i < args.Length; i += 2)
                {
                    var solution = GetSolution(service, args[i]);
                    var installedVersion = solution.GetAttributeValue<string>("version");
                    package.RunSolutionUpgradeMigrationStep(args[i], installedVersion, args[i + 1], solution.Id, solution.Id);

                    // Importing the solution leaves its record at the new version.
                    var imported = new Entity("solution") { Id = solution.Id };
                    imported["version"] = args[i + 1];
                    service.Update(imported);
                }

                package.AfterPrimaryImport();
                return 0;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Throws when no solution has the unique name, and Main turns that into exit code 1.
        /// </summary>
        private static Entity GetSolution(IOrganizationService service, string uniqueName)
        {
            var query = new QueryExpression("solution") { ColumnSet = new ColumnSet("version") };
            query.Criteria.AddCondition("uniquename", ConditionOperator.Equal, uniqueName);
            var solutions = service.RetrieveMultiple(query).Entities;
            if (solutions.Count == 0)
            {
                throw new InvalidOperationException("Solution " + uniqueName + " is not installed.");
            }

            return solutions[0];
        }
    }
}
