/*
 * Checks that running the same ProjectService upgrade script twice does no harm. A second run of
 * the requirement upgrade adds no records and leaves the booking header's requirement link
 * unchanged. A second run of the cost upgrade neither recomputes a project that already has costs
 * nor skips a project added between the runs.
 */
using System;
using System.Linq;
using Xunit;

namespace PSPackage.Tests
{
    /// <summary>
    /// The rules the upgrade scripts rest on, each seen through the script that relies on it.
    /// </summary>
    public class RuleTests
    {
        [Fact]
        public void Rerun_OfTheRequirementUpgrade_AddsNoPrimaryOrSetupRecord()
        {
            var service = Organization.Create(Scripts.RequirementEntities);
            var project = Scripts.AddProject(service, "Website");
            service.Add("msdyn_resourcerequirement", ("msdyn_name", "Design"), ("msdyn_projectid", Scripts.Ref("msdyn_project", project)));
            var (header, _) = Scripts.AddBooking(service, project, Guid.NewGuid());
            var counted = new[]
            {
                "msdyn_resourcerequirement", "bookingstatus", "msdyn_bookingsetupmetadata", "msdyn_scheduleboardsetting", "msdyn_requirementstatus"
            };

            Scripts.Run(service, "1.1.0.61");
            // Counts after the first run: 2 requirements (the one added plus the project's
            // primary), 2 booking statuses, 1 setup metadata record, 1 schedule board setting and
            // 2 requirement statuses.
            var afterFirst = counted.Select(name => service.All(name).Count).ToArray();
            // Kept so the rerun can be shown to leave the header on this requirement instead of
            // repointing it.
            var requirement = Scripts.RefId(service.Get("bookableresourcebookingheader", header), "msdyn_resourcerequirement");
            Scripts.Run(service, "1.1.0.61");

            Assert.Equal(new[] { 2, 2, 1, 1, 2 }, afterFirst);
            Assert.Equal(afterFirst, counted.Select(name => service.All(name).Count).ToArray());
            Assert.Equal(requirement, Scripts.RefId(service.Get("bookableresourcebookingheader", header), "msdyn_resourcerequirement"));
        }

        [Fact]
        public void Rerun_OfTheCostUpgrade_LeavesFilledProjects_AndFillsNewOnes()
        {
            var service = Organization.Create("msdyn_project");
            var filled = Scripts.AddProject(service, "Filled");
            Scripts.AddTaskCost(service, filled, 100m);

            Scripts.Run(service, "2.3.0.33");
            Scripts.AddTaskCost(service, filled, 50m);
            var added = Scripts.AddProject(service, "Added");
            Scripts.AddTaskCost(service, added, 7m);
            Scripts.Run(service, "2.3.0.33");

            // The filled project still shows 100, not 100 + 50, so a project that already has
            // costs is skipped. The project added between runs gets its 7 as both planned labor
            // and total planned cost.
            Assert.Equal(new[] { 100m, 0m, 0m, 0m, 100m, 0m }, Scripts.Costs(service, filled));
            Assert.Equal(new[] { 7m, 0m, 0m, 0m, 7m, 0m }, Scripts.Costs(service, added));
        }
    }
}
