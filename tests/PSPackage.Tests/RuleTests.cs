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
        public void LineNumbers_FollowTheHighestExistingNumber()
        {
            var service = Organization.Create("opportunityproduct");
            var opportunity = Scripts.AddOpportunity(service, 192350001, 700, 100, null);

            Scripts.Run(service, "1.2.0.68");

            Assert.Equal(new int?[] { 100, 700, 800 }, Scripts.LineNumbers(service, opportunity));
        }

        [Fact]
        public void ProjectCosts_AreSummedPerProject_AndZeroForAProjectWithNone()
        {
            var service = Organization.Create("msdyn_project");
            var first = Scripts.AddProject(service, "First");
            var second = Scripts.AddProject(service, "Second");
            var empty = Scripts.AddProject(service, "Empty");
            foreach (var (project, amounts) in new[] { (first, new[] { 100m, 200m }), (second, new[] { 10m, 20m, 30m }) })
            {
                foreach (var amount in amounts)
                {
                    Scripts.AddTaskCost(service, project, amount);
                    Scripts.AddEstimate(service, project, null, Scripts.Expense, amount / 10);
                    Scripts.AddActual(service, project, Scripts.Time, amount * 2);
                    Scripts.AddActual(service, project, Scripts.Expense, amount / 100);
                }
            }

            Scripts.Run(service, "2.3.0.33");

            Assert.Equal(new[] { 300m, 30m, 600m, 3m, 330m, 603m }, Scripts.Costs(service, first));
            Assert.Equal(new[] { 60m, 6m, 120m, 0.6m, 66m, 120.6m }, Scripts.Costs(service, second));
            Assert.Equal(new decimal[6], Scripts.Costs(service, empty));
        }

        [Fact]
        public void EndOfDay_IsTheEndOfTheUsersLocalDay_WhenItsUtcDateDiffers()
        {
            var service = Organization.Create("msdyn_projecttask", "msdyn_estimateline");
            // 03:00 UTC on 1 March is still 28 February, 19:00, in Pacific time.
            var detail = service.Add("msdyn_resourcerequirementdetail", ("msdyn_from", new DateTime(2017, 3, 1, 3, 0, 0, DateTimeKind.Utc)),
                ("modifiedby", Scripts.Ref("systemuser", Scripts.AddPacificUser(service))));

            Scripts.Run(service, "2.0.0.272");

            Assert.Equal(new DateTime(2017, 3, 1, 7, 59, 59, DateTimeKind.Utc), service.Get("msdyn_resourcerequirementdetail", detail)["msdyn_to"]);
        }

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
            var afterFirst = counted.Select(name => service.All(name).Count).ToArray();
            var requirement = Scripts.RefId(service.Get("bookableresourcebookingheader", header), "msdyn_resourcerequirement");
            Scripts.Run(service, "1.1.0.61");

            Assert.Equal(new[] { 2, 2, 1, 1, 2 }, afterFirst);
            Assert.Equal(afterFirst, counted.Select(name => service.All(name).Count).ToArray());
            Assert.Equal(requirement, Scripts.RefId(service.Get("bookableresourcebookingheader", header), "msdyn_resourcerequirement"));
        }

        [Fact]
        public void Rerun_OfThePotassiumUpgrade_AddsNoMaintainBookingRecord()
        {
            var service = Organization.Create("msdyn_projecttask", "msdyn_estimateline");

            Scripts.Run(service, "2.0.0.272");
            Scripts.Run(service, "2.0.0.272");

            Assert.Single(service.All("msdyn_scheduleboardsetting"));
            Assert.Single(service.All("msdyn_clientextension"));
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

            Assert.Equal(new[] { 100m, 0m, 0m, 0m, 100m, 0m }, Scripts.Costs(service, filled));
            Assert.Equal(new[] { 7m, 0m, 0m, 0m, 7m, 0m }, Scripts.Costs(service, added));
        }
    }
}
