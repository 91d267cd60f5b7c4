/*
 * Checks the package's data-upgrade and post-import entry points against organizations built by
 * Organization.Create. Each test is judged by the Out and Error text that Organization.Capture
 * returns and by the records left in the service afterwards. Each test first adds solutions at
 * chosen versions, and sometimes plug-in steps, and only then builds the package from that
 * service. Out is searched for the names of the upgrade scripts run and for the progress line,
 * while Error is split into the requests the scheduling upgrade sends. All tests but one pass
 * Entities when creating the organization; the failure test passes just two entity names.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Xunit;

namespace PSPackage.Tests
{
    public class PackageTests
    {
        /// <summary>The entities whose plug-ins the upgrade scripts run here switch off.</summary>
        private static readonly string[] Entities =
        {
            "bookableresourcebookingheader", "bookableresourcebooking", "msdyn_project", "msdyn_resourcerequirement",
            "bookableresource", "msdyn_configuration", "msdyn_scheduleboardsetting"
        };

        /// <summary>
        /// Collects, in log order, the word after each "Running upgrade script: " marker. Because
        /// \w+ stops at the first character that is not a letter, digit or underscore, a name
        /// holding any other character would be cut short.
        /// </summary>
        private static string[] ScriptsRun(string log)
        {
            return Regex.Matches(log, "Running upgrade script: (\\w+)").Select(m => m.Groups[1].Value).ToArray();
        }

        /// <summary>
        /// Reads the step's current statecode option value. GetAttributeValue returns null for an
        /// absent option set, so a step without a state makes .Value throw rather than yield a
        /// default.
        /// </summary>
        private static int State(CrmServiceClient service, Guid step)
        {
            return service.Get("sdkmessageprocessingstep", step).GetAttributeValue<OptionSetValue>("statecode").Value;
        }

        [Theory]
        [InlineData("ProjectService", "2.0.0.273", "2.3.0.33,2.0.0.300", "ProjectServiceUpgradeScriptPotassiumToUR4")]
        [InlineData("ProjectService", "2.3.0.33", "", "ProjectServiceUpgradeScriptPotassiumToUR4")]
        [InlineData("MicrosoftDynamicsScheduling", "2.0.0.260", "2.2.0.49,2.3.0.28", "UpgradeUnifiedResourceScheduling_PotassiumUR4")]
        [InlineData("MicrosoftDynamicsScheduling", "2.3.0.28", "", "UpgradeUnifiedResourceScheduling_PotassiumUR4")]
        public void HighestInstalledPatchOrElseBaseVersionChoosesScripts(string solution, string version, string patches, string expected)
        {
            var service = Organization.Create(Entities);
            service.AddSolution(solution, version);
            var patchNumber = 0;
            // RemoveEmptyEntries turns an empty patch string into no patches at all, so the rows
            // without patches install only the base solution.
            foreach (var patch in patches.Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                service.AddSolution($"{solution}_Patch{++patchNumber}", patch);
            }

            var package = Organization.Package(service);
            // The base version, not the highest patch, is passed as the installed version, so the
            // effect of the patches can only come from the solutions found in the organization.
            var log = Organization.Capture(() => package.RunSolutionUpgradeMigrationStep(solution, version, "2.4.0.0", Guid.Empty, Guid.Empty)).Out;

            // Comparing whole arrays also fails if a script runs twice or an extra script runs.
            Assert.Equal(new[] { expected }, ScriptsRun(log));
        }

        [Fact]
        public void ProjectServiceStepRunsLaterScriptsInOrderThenEnablesPlugins()
        {
            var service = Organization.Create(Entities);
            service.AddSolution("ProjectService", "2.0.0.273");
            var step = service.AddPluginStep("msdyn_project");
            var package = Organization.Package(service);

            var log = Organization.Capture(() => package.RunSolutionUpgradeMigrationStep("ProjectService", "2.0.0.273", "2.4.0.0", Guid.Empty, Guid.Empty)).Out;

            Assert.Equal(new[] { "ProjectServiceUpgradeScriptPotassiumToUR3", "ProjectServiceUpgradeScriptPotassiumToUR4" }, ScriptsRun(log));
            Assert.Equal(0, State(service, step));
            Assert.Contains("Progress: Data upgrade for ProjectService. Complete", log);
        }

        [Fact]
        public void FailingScriptMarksStepFailedEnablesPluginsAndRethrows()
        {
            // The booking entity has no type code, so disabling its plug-ins fails after the
            // header's step was disabled.
            var service = Organization.Create("bookableresourcebookingheader", "msdyn_project");
            service.AddSolution("ProjectService", "2.0.0.273");
            var step = service.AddPluginStep("bookableresourcebookingheader");
            var package = Organization.Package(service);
            Exception thrown = null;

            // Record.Exception runs inside Capture, so the exception is kept instead of escaping
            // and the log written up to the failure is still returned.
            var log = Organization.Capture(() => thrown = Record.Exception(() => package.RunSolutionUpgradeMigrationStep("ProjectService", "2.0.0.273", "2.4.0.0", Guid.Empty, Guid.Empty))).Out;

            Assert.NotNull(thrown);
            Assert.Equal(0, State(service, step));
            Assert.Contains("Progress: Data upgrade for ProjectService. Failed", log);
            // Only UR3 appears, so the failure stops the run before UR4 starts, yet the header's
            // step still ends at statecode 0 and the Failed progress line is written.
            Assert.Equal(new[] { "ProjectServiceUpgradeScriptPotassiumToUR3" }, ScriptsRun(log));
        }

        [Fact]
        public void SchedulingStepPublishesThenSendsEachActionInVersionOrder()
        {
            var service = Organization.Create(Entities);
            service.AddSolution("MicrosoftDynamicsScheduling", "1.0.2.152");
            var package = Organization.Package(service);

            var error = Organization.Capture(() => package.RunSolutionUpgradeMigrationStep("MicrosoftDynamicsScheduling", "1.0.2.152", "2.4.0.0", Guid.Empty, Guid.Empty)).Error;

            // Splitting on '\n' and trimming each entry also drops any trailing '\r', so the lines
            // compare the same whatever line ending was written.
            var lines = error.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // The first request publishes customizations; only the start and end of its entity
            // list are checked, not the middle.
            Assert.StartsWith("PublishXml ParameterXml=<importexportxml><entities><entity>msdyn_organizationalunit</entity><entity>msdyn_workhourtemplate</entity>", lines[0]);
            Assert.EndsWith("<entity>msdyn_timegroup</entity><entity>msdyn_timegroupdetail</entity></entities></importexportxml>", lines[0]);
            // Every line after the publish must be exactly one msdyn_FpsAction request, in this
            // order. The order is not numeric (504 comes before 503, and 4 falls between 506 and
            // 507), so the expected list cannot simply be sorted.
            Assert.Equal(new[] { 501, 504, 503, 505, 506, 4, 507, 508, 509, 510, 511, 513, 514, 515 }.Select(t => "msdyn_FpsAction Type=" + t), lines.Skip(1));
        }

        [Fact]
        public void UnknownSolutionRunsNothing()
        {
            var service = Organization.Create(Entities);
            var package = Organization.Package(service);

            // An unknown solution name yields no script names and an empty Error text, yet the
            // Complete progress line is still written.
            var (log, error) = Organization.Capture(() => package.RunSolutionUpgradeMigrationStep("Contoso", "1.0.0.0", "2.0.0.0", Guid.Empty, Guid.Empty));

            Assert.Empty(ScriptsRun(log));
            Assert.Equal("", error);
            Assert.Contains("Progress: Data upgrade for Contoso. Complete", log);
        }

        [Fact]
        public void AfterImportKeepsOneDefaultParameter()
        {
            var service = Organization.Create(Entities);
            var package = Organization.Package(service);

            // Both calls run in one capture. The second call must also return true and must not
            // add another parameter record.
            Organization.Capture(() =>
            {
                Assert.True(package.AfterPrimaryImport());
                Assert.True(package.AfterPrimaryImport());
            });

            // Assert.Single fails on zero or on two records, so two imports must leave exactly one
            // default parameter.
            Assert.Equal("Parameter", Assert.Single(service.All("msdyn_projectparameter")).GetAttributeValue<string>("msdyn_description"));
        }

        /// <summary>
        /// Without a ProjectService_Anchor solution the trial solution survives the import. With
        /// the anchor present the trial is removed, while the base and anchor solutions stay as
        /// they were.
        /// </summary>
        [Theory]
        [InlineData(false, true)]
        [InlineData(true, false)]
        public void AfterImportDeletesTrialOnlyWhenAnchorInstalled(bool anchor, bool trialKept)
        {
            var service = Organization.Create(Entities);
            service.AddSolution("ProjectService", "2.4.0.0");
            service.AddSolution("ProjectService_Trial", "2.4.0.0");
            if (anchor)
            {
                service.AddSolution("ProjectService_Anchor", "2.4.0.0");
            }
            var package = Organization.Package(service);

            Organization.Capture(() => package.AfterPrimaryImport());

            var names = service.All("solution").Select(s => s.GetAttributeValue<string>("uniquename")).ToList();
            Assert.Equal(trialKept, names.Contains("ProjectService_Trial"));
            Assert.Contains("ProjectService", names);
            Assert.Equal(anchor, names.Contains("ProjectService_Anchor"));
        }
    }
}
