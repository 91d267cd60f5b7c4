/*
 * Runs single ProjectService upgrade scripts on organizations seeded with the records each script
 * changes, then reads those records back to check the moves, splits, sums and state changes the
 * script made. Scripts.Run picks the first script the UpgradeScriptFactory yields for the
 * installed version. It runs that script with a fresh TraceLogger and an UpgradeUtility over the
 * same service, so each test reads the service state right after the run. The Scripts class holds
 * the seeding helpers and the readers for references, state pairs, JSON contours, line numbers and
 * cost fields that the assertions compare.
 */
using System;
using System.Linq;
using System.Text.Json;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using Xunit;

namespace PSPackage.Tests
{
    /// <summary>
    /// Each ProjectService upgrade script, picked and run as the host runs it, on an organization
    /// holding the records its steps change.
    /// </summary>
    public class ScriptTests
    {
        [Fact]
        public void NaosToCentaurus_FillsSubmittersAndMovesRequirementDataToTheNewRecords()
        {
            var service = Organization.Create(Scripts.RequirementEntities);
            // One approval lacks msdyn_approvedby and one has it; only the first should gain a
            // submitter.
            var resource = service.Add("bookableresource", ("name", "Ana"), ("resourcetype", new OptionSetValue(3)));
            var open = service.Add("msdyn_projectapproval", ("msdyn_bookableresource", Scripts.Ref("bookableresource", resource)));
            var approved = service.Add("msdyn_projectapproval", ("msdyn_bookableresource", Scripts.Ref("bookableresource", resource)),
                ("msdyn_approvedby", Scripts.Ref("systemuser", Guid.NewGuid())));
            // The project's start, end and calendar are what its new primary requirement copies.
            // The template project added next must get no primary, which the count of 2 below
            // relies on.
            var (start, end) = (new DateTime(2017, 3, 1, 8, 0, 0, DateTimeKind.Utc), new DateTime(2017, 6, 30, 17, 0, 0, DateTimeKind.Utc));
            var project = service.Add("msdyn_project", ("msdyn_subject", "Website"), ("msdyn_istemplate", false),
                ("msdyn_scheduledstart", start), ("msdyn_scheduledend", end), ("msdyn_calendarid", "calendar-1"));
            service.Add("msdyn_project", ("msdyn_subject", "Template"), ("msdyn_istemplate", true));
            var role = Scripts.Ref("bookableresourcecategory", Guid.NewGuid());
            // The requirement starts with a generic name and a role. The script renames it after
            // the project and moves the role into a requirement resource category record.
            var requirement = service.Add("msdyn_resourcerequirement", ("msdyn_name", "Resource Requirement"),
                ("msdyn_projectid", Scripts.Ref("msdyn_project", project)), ("msdyn_roleid", role));
            var characteristic = Scripts.Ref("characteristic", Guid.NewGuid());
            service.Add("msdyn_characteristicreqforteammember", ("msdyn_name", "C#"), ("msdyn_characteristic", characteristic),
                ("msdyn_resourcerequirementid", Scripts.Ref("msdyn_resourcerequirement", requirement)));
            var unit = Guid.NewGuid();
            // These two link rows hold raw Guids. The script turns the first into a resource
            // preference and the second into a requirement organization unit, each referring back
            // to the requirement.
            service.Add("msdyn_resourcerequirement_bookableresource", ("msdyn_resourcerequirementid", requirement), ("bookableresourceid", resource));
            service.Add("msdyn_resourcerequirement_organizationunit", ("msdyn_resourcerequirementid", requirement), ("msdyn_organizationalunitid", unit));

            Scripts.Run(service, "1.1.0.61");

            Assert.Equal(resource, Scripts.RefId(service.Get("msdyn_projectapproval", open), "msdyn_submittedby"));
            Assert.False(service.Get("msdyn_projectapproval", approved).Contains("msdyn_submittedby"));
            var requirements = service.All("msdyn_resourcerequirement");
            // Two requirements: the original and one new primary for the non-template project,
            // with none for the template.
            Assert.Equal(2, requirements.Count);
            var primary = Assert.Single(requirements, r => r.GetAttributeValue<bool?>("msdyn_isprimary") == true);
            Assert.Equal(project, Scripts.RefId(primary, "msdyn_projectid"));
            Assert.Equal("Website", primary["msdyn_name"]);
            Assert.Equal((start, end, "calendar-1"), (primary.GetAttributeValue<DateTime>("msdyn_fromdate"), primary.GetAttributeValue<DateTime>("msdyn_todate"), primary["msdyn_calendarid"]));
            // The original requirement is renamed to the project subject too, not only the new
            // primary.
            Assert.Equal("Website", service.Get("msdyn_resourcerequirement", requirement)["msdyn_name"]);
            var migrated = Assert.Single(service.All("msdyn_requirementcharacteristic"));
            Assert.Equal((requirement, characteristic.Id), (Scripts.RefId(migrated, "msdyn_resourcerequirement"), Scripts.RefId(migrated, "msdyn_characteristic")));
            var preference = Assert.Single(service.All("msdyn_requirementresourcepreference"));
            Assert.Equal((requirement, resource), (Scripts.RefId(preference, "msdyn_resourcerequirement"), Scripts.RefId(preference, "msdyn_bookableresource")));
            // The preference type written for a migrated resource link is checked by its raw
            // option value.
            Assert.Equal(192350000, preference.GetAttributeValue<OptionSetValue>("msdyn_preferencetype").Value);
            var unitRecord = Assert.Single(service.All("msdyn_requirementorganizationunit"));
            Assert.Equal((requirement, unit), (Scripts.RefId(unitRecord, "msdyn_resourcerequirement"), Scripts.RefId(unitRecord, "msdyn_organizationalunit")));
            var category = Assert.Single(service.All("msdyn_requirementresourcecategory"));
            Assert.Equal((requirement, role.Id), (Scripts.RefId(category, "msdyn_resourcerequirement"), Scripts.RefId(category, "msdyn_resourcecategory")));
        }

        [Fact]
        public void NaosToCentaurus_PointsLinkedAndUnlinkedBookingsAtTheirRequirement()
        {
            var service = Organization.Create(Scripts.RequirementEntities);
            var project = Scripts.AddProject(service, "Website");
            var requirement = service.Add("msdyn_resourcerequirement", ("msdyn_name", "Design"), ("msdyn_projectid", Scripts.Ref("msdyn_project", project)));
            // The first header is linked through a msdyn_resourcerequirement_bookingheader row,
            // the second is unlinked, and a third pair belongs to a template project.
            var (linkedHeader, linkedBooking) = Scripts.AddBooking(service, project, Guid.NewGuid());
            service.Add("msdyn_resourcerequirement_bookingheader", ("bookableresourcebookingheaderid", linkedHeader), ("msdyn_resourcerequirementid", requirement));
            var (header, booking) = Scripts.AddBooking(service, project, Guid.NewGuid());
            var template = service.Add("msdyn_project", ("msdyn_subject", "Template"), ("msdyn_istemplate", true));
            var (templateHeader, templateBooking) = Scripts.AddBooking(service, template, Guid.NewGuid());

            Scripts.Run(service, "1.1.0.61");

            var primary = Assert.Single(service.All("msdyn_resourcerequirement"), r => r.GetAttributeValue<bool?>("msdyn_isprimary") == true).Id;
            // The linked header and its booking take the requirement from the link row. The
            // unlinked pair take the project's new primary. The template pair get no requirement
            // at all.
            Assert.Equal(requirement, Scripts.RefId(service.Get("bookableresourcebookingheader", linkedHeader), "msdyn_resourcerequirement"));
            Assert.Equal(requirement, Scripts.RefId(service.Get("bookableresourcebooking", linkedBooking), "msdyn_resourcerequirement"));
            Assert.Equal(primary, Scripts.RefId(service.Get("bookableresourcebookingheader", header), "msdyn_resourcerequirement"));
            Assert.Equal(primary, Scripts.RefId(service.Get("bookableresourcebooking", booking), "msdyn_resourcerequirement"));
            Assert.False(service.Get("bookableresourcebookingheader", templateHeader).Contains("msdyn_resourcerequirement"));
            Assert.False(service.Get("bookableresourcebooking", templateBooking).Contains("msdyn_resourcerequirement"));
            // Exactly one setup metadata record exists after the run, and the unlinked booking
            // refers to it.
            var metadata = Assert.Single(service.All("msdyn_bookingsetupmetadata")).Id;
            Assert.Equal(metadata, Scripts.RefId(service.Get("bookableresourcebooking", booking), "msdyn_bookingsetupmetadataid"));
        }

        [Fact]
        public void NaosToCentaurus_SplitsTasksIntoChildLineTasks()
        {
            var service = Organization.Create(Scripts.RequirementEntities);
            var project = Scripts.AddProject(service, "Website");
            var role = Scripts.Ref("bookableresourcecategory", Guid.NewGuid());
            var unit = Scripts.Ref("msdyn_organizationalunit", Guid.NewGuid());
            // Task "1" has one resource and one assignment. Task "2" has 2 resources and 8 hours,
            // so its split should give 2 line tasks of 8 / 2 = 4 hours each.
            var (assigned, assignment) = Scripts.AddTasks(service, project, role, unit);

            Scripts.Run(service, "1.1.0.61");

            var tasks = service.All("msdyn_projecttask");
            var children = tasks.Where(t => t.Contains("msdyn_parenttask")).ToList();
            // Three children in all: 1.1 under task 1, plus 2.1 and 2.2 under task 2.
            Assert.Equal(3, children.Count);
            var child = Assert.Single(children, c => Scripts.RefId(c, "msdyn_parenttask") == assigned);
            Assert.Equal("1.1", child["msdyn_wbsid"]);
            // The existing assignment moves from the parent task to its single child.
            Assert.Equal(child.Id, Scripts.RefId(service.Get("msdyn_resourceassignment", assignment), "msdyn_taskid"));
            // WBS ids are ordered as strings, which is enough for the single-digit ids here.
            var split = children.Where(c => c.Id != child.Id).OrderBy(c => (string)c["msdyn_wbsid"]).ToList();
            Assert.Equal(new[] { "2.1", "2.2" }, split.Select(c => (string)c["msdyn_wbsid"]));
            // Every child copies the parent's organizational unit. Only the split children are
            // checked for effort, line-task flag and role, and every parent ends with
            // msdyn_islinetask explicitly false rather than missing.
            Assert.All(children, c => Assert.Equal(unit.Id, Scripts.RefId(c, "msdyn_resourceorganizationalunitid")));
            Assert.All(split, c => Assert.Equal((4.0, true, role.Id), (c.GetAttributeValue<double>("msdyn_effort"), c.GetAttributeValue<bool>("msdyn_islinetask"), Scripts.RefId(c, "msdyn_resourcecategory"))));
            Assert.All(tasks.Where(t => !t.Contains("msdyn_parenttask")), t => Assert.Equal((bool?)false, t.GetAttributeValue<bool?>("msdyn_islinetask")));
        }

        [Fact]
        public void OpportunityLines_NumbersTheUnnumberedLinesOfWorkBasedOpportunities()
        {
            var service = Organization.Create("opportunityproduct");
            var workBased = Scripts.AddOpportunity(service, 192350001, 700, 100, null, null);
            // The cast makes a single null line; a bare null would bind as the params array
            // itself. Lines of order type 192350000 stay unnumbered.
            var other = Scripts.AddOpportunity(service, 192350000, (int?)null);

            Scripts.Run(service, "1.2.0.68");

            Assert.Equal(new int?[] { 100, 700, 800, 900 }, Scripts.LineNumbers(service, workBased));
            Assert.Equal(new int?[] { null }, Scripts.LineNumbers(service, other));
        }

        [Fact]
        public void CentaurusToPotassium_MovesAssignmentDetailsIntoContoursAndAddsMaintainBookingRecords()
        {
            var service = Organization.Create("msdyn_projecttask", "msdyn_estimateline");
            var assignment = service.Add("msdyn_resourceassignment", ("msdyn_name", "Ana on Design"));
            // Two detail slices of 480 and 240 in msdyn_duration, starting at 08:00 UTC on 8 and 9
            // March.
            var details = new[] { (8, 480), (9, 240) }.Select(slice => service.Add("msdyn_resourceassignmentdetail",
                ("msdyn_resourceassignmentid", Scripts.Ref("msdyn_resourceassignment", assignment)),
                ("msdyn_from", new DateTime(2017, 3, slice.Item1, 8, 0, 0, DateTimeKind.Utc)), ("msdyn_duration", slice.Item2))).ToList();

            Scripts.Run(service, "2.0.0.272");

            var contour = Scripts.Contour(service.Get("msdyn_resourceassignment", assignment), "msdyn_plannedwork");
            // Each slice becomes a contour entry holding its start as ISO UTC text and its
            // duration in hours: 480 / 60 = 8 and 240 / 60 = 4.
            Assert.Equal(new[] { ("2017-03-08T08:00:00Z", 8m), ("2017-03-09T08:00:00Z", 4m) }, contour.Select(s => (s.GetProperty("start").GetString(), s.GetProperty("value").GetDecimal())));
            // Every migrated detail is left at state (1, 2).
            Assert.All(details, id => Assert.Equal((1, 2), Scripts.State(service.Get("msdyn_resourceassignmentdetail", id))));
            // The script also adds one schedule board setting for the Maintain Bookings tab and
            // one client extension referring to it.
            var setting = Assert.Single(service.All("msdyn_scheduleboardsetting"));
            Assert.Equal("Maintain Bookings", setting["msdyn_tabname"]);
            Assert.Equal(setting.Id, Scripts.RefId(Assert.Single(service.All("msdyn_clientextension")), "msdyn_scheduleboardsetting"));
        }

        [Fact]
        public void CentaurusToPotassium_MovesEstimateLinesIntoTaskContoursAndEndsRequirementDetails()
        {
            var service = Organization.Create("msdyn_projecttask", "msdyn_estimateline");
            var project = Scripts.AddProject(service, "Website");
            var task = service.Add("msdyn_projecttask", ("msdyn_subject", "Build"), ("msdyn_project", Scripts.Ref("msdyn_project", project)));
            // Both estimate lines cover the same two days with 16 hours: a cost line of 1600 and
            // an unbilled sales line of 2400.
            var cost = Scripts.AddEstimate(service, project, task, Scripts.Time, 1600m);
            var sales = Scripts.AddEstimate(service, project, task, Scripts.UnbilledSales, 2400m);
            var detail = service.Add("msdyn_resourcerequirementdetail", ("msdyn_from", new DateTime(2017, 3, 1, 16, 0, 0, DateTimeKind.Utc)),
                ("modifiedby", Scripts.Ref("systemuser", Scripts.AddPacificUser(service))));

            Scripts.Run(service, "2.0.0.272");

            var updated = service.Get("msdyn_projecttask", task);
            Assert.Equal(1600m, Assert.Single(Scripts.Contour(updated, "msdyn_costestimatecontour")).GetProperty("value").GetDecimal());
            Assert.Equal(2400m, Assert.Single(Scripts.Contour(updated, "msdyn_salesestimatecontour")).GetProperty("value").GetDecimal());
            // The 16 hours over two days give two effort slices of 8, while the cost and sales
            // amounts each land in a single slice.
            Assert.Equal(new[] { 8m, 8m }, Scripts.Contour(updated, "msdyn_effortcontour").Select(s => s.GetProperty("value").GetDecimal()));
            Assert.Equal((1, 2), Scripts.State(service.Get("msdyn_estimateline", cost)));
            Assert.Equal((1, 2), Scripts.State(service.Get("msdyn_estimateline", sales)));
            // The detail starts at 16:00 UTC on 1 March, which is 08:00 Pacific Standard Time
            // (UTC−8) for the user who last modified it. The expected end, 07:59:59 UTC on 2
            // March, is 23:59:59 on that same Pacific day.
            Assert.Equal(new DateTime(2017, 3, 2, 7, 59, 59, DateTimeKind.Utc), service.Get("msdyn_resourcerequirementdetail", detail)["msdyn_to"]);
        }

        [Fact]
        public void PotassiumToUR3_DeactivatesOnlyTheGenericResourcesBookings()
        {
            var service = Organization.Create("bookableresourcebookingheader", "bookableresourcebooking");
            // Resource type 1 and resource type 3 each get a header and booking with no project.
            var generic = service.Add("bookableresource", ("name", "Generic Developer"), ("resourcetype", new OptionSetValue(1)));
            var named = service.Add("bookableresource", ("name", "Ana"), ("resourcetype", new OptionSetValue(3)));
            var (genericHeader, genericBooking) = Scripts.AddBooking(service, null, generic);
            var (namedHeader, namedBooking) = Scripts.AddBooking(service, null, named);

            Scripts.Run(service, "2.3.0.32");

            // Only the type 1 resource's header and booking move to (1, 2); the type 3 pair stay
            // at (0, 1).
            Assert.Equal((1, 2), Scripts.State(service.Get("bookableresourcebookingheader", genericHeader)));
            Assert.Equal((1, 2), Scripts.State(service.Get("bookableresourcebooking", genericBooking)));
            Assert.Equal((0, 1), Scripts.State(service.Get("bookableresourcebookingheader", namedHeader)));
            Assert.Equal((0, 1), Scripts.State(service.Get("bookableresourcebooking", namedBooking)));
        }

        [Fact]
        public void PotassiumToUR4_FillsPlannedAndActualCostsOfProjects()
        {
            var service = Organization.Create("msdyn_project");
            var project = Scripts.AddProject(service, "Website");
            var empty = Scripts.AddProject(service, "Empty");
            Scripts.AddTaskCost(service, project, 1000m);
            Scripts.AddEstimate(service, project, null, Scripts.Expense, 200m);
            Scripts.AddEstimate(service, project, null, Scripts.Time, 999m);
            Scripts.AddActual(service, project, Scripts.Time, 800m);
            Scripts.AddActual(service, project, Scripts.Expense, 50m);

            Scripts.Run(service, "2.3.0.33");

            // Planned labor of 1000 comes from the task's planned cost, not the 999 time estimate.
            // Planned expense of 200 comes from the expense estimate, and actuals give 800 labor
            // and 50 expense. The totals are 1000 + 200 = 1200 and 800 + 50 = 850.
            Assert.Equal(new[] { 1000m, 200m, 800m, 50m, 1200m, 850m }, Scripts.Costs(service, project));
            // A project with nothing to sum still gets all six fields written as 0; an unwritten
            // field would show as -1 in Costs.
            Assert.Equal(new decimal[6], Scripts.Costs(service, empty));
        }
    }

    /// <summary>
    /// What the script tests share: running a script, and the records and values they use.
    /// </summary>
    internal static class Scripts
    {
        /// <summary>Entities whose plug-ins the requirement upgrade (1.1.0.62) turns off.</summary>
        public static readonly string[] RequirementEntities =
        {
            "msdyn_resourcerequirement", "msdyn_requirementcharacteristic", "msdyn_requirementresourcepreference",
            "msdyn_requirementorganizationunit", "msdyn_requirementresourcecategory", "bookableresourcebooking",
            "bookableresourcebookingheader", "bookableresource", "bookingstatus"
        };

        /// <summary>Transaction type and class options of estimate lines and actuals.</summary>
        public static readonly (int, int) Time = (192350000, 192350000), UnbilledSales = (192350005, 192350000), Expense = (192350000, 192350001);

        /// <summary>
        /// The six project money fields, in the order Costs reports them. Tests compare whole
        /// arrays, so this order must match their expected values.
        /// </summary>
        private static readonly string[] CostFields =
        {
            "msdyn_plannedlaborcost", "msdyn_plannedexpensecost", "msdyn_actuallaborcost", "msdyn_actualexpensecost",
            "msdyn_totalplannedcost", "msdyn_totalactualcost"
        };

        /// <summary>The one ProjectService script above the installed version, run as the host runs it.</summary>
        public static void Run(CrmServiceClient service, string installedVersion)
        {
            // The installed version is passed as both version arguments. Only the first script the
            // factory yields runs, and any others it returns are ignored.
            var version = new Version(installedVersion);
            var script = new UpgradeScriptFactory().GetApplicableUpgradeScripts("ProjectService", version, version).First();
            // Each run gets a new TraceLogger and an UpgradeUtility built over the same service
            // the script changes.
            script.RunUpgrade(service, new TraceLogger(), new UpgradeUtility(service));
        }

        public static EntityReference Ref(string entity, Guid id)
        {
            return new EntityReference(entity, id);
        }

        public static Guid RefId(Entity record, string attribute)
        {
            // Returns Guid.Empty when the attribute is missing or null instead of throwing, so
            // comparing with a real id fails as a plain mismatch.
            var reference = record.GetAttributeValue<EntityReference>(attribute);
            return reference == null ? Guid.Empty : reference.Id;
        }

        public static (int, int) State(Entity record)
        {
            // Pairs statecode with statuscode. Either one being absent makes .Value throw, since
            // GetAttributeValue returns null for a missing option set.
            return (record.GetAttributeValue<OptionSetValue>("statecode").Value, record.GetAttributeValue<OptionSetValue>("statuscode").Value);
        }

        public static JsonElement[] Contour(Entity record, string attribute)
        {
            // The attribute must hold JSON array text: a missing value makes Parse throw, and any
            // other root kind makes EnumerateArray throw.
            return JsonDocument.Parse(record.GetAttributeValue<string>(attribute)).RootElement.EnumerateArray().ToArray();
        }

        public static Guid AddProject(IOrganizationService service, string subject)
        {
            return service.Add("msdyn_project", ("msdyn_subject", subject), ("msdyn_istemplate", false));
        }

        /// <summary>A header and its booking, of the project (or none) and the resource.</summary>
        public static (Guid Header, Guid Booking) AddBooking(IOrganizationService service, Guid? project, Guid resource)
        {
            // Without a project, a null reference is passed for msdyn_projectid on both the header
            // and the booking.
            var projectRef = project.HasValue ? Ref("msdyn_project", project.Value) : null;
            var header = service.Add("bookableresourcebookingheader", ("msdyn_projectid", projectRef), ("msdyn_bookableresourceid", Ref("bookableresource", resource)));
            // The booking refers to its header and resource through attributes named header and
            // resource, unlike the header's own attribute names.
            var booking = service.Add("bookableresourcebooking", ("header", Ref("bookableresourcebookingheader", header)),
                ("resource", Ref("bookableresource", resource)), ("msdyn_projectid", projectRef));
            return (header, booking);
        }

        /// <summary>Task "1" with one assignment, and task "2" with the role, 2 resources and 8 hours, both of the unit.</summary>
        public static (Guid Task, Guid Assignment) AddTasks(IOrganizationService service, Guid project, EntityReference role, EntityReference unit)
        {
            var projectRef = Ref("msdyn_project", project);
            var task = service.Add("msdyn_projecttask", ("msdyn_subject", "Design"), ("msdyn_project", projectRef), ("msdyn_wbsid", "1"),
                ("msdyn_numberofresources", 1), ("msdyn_effort", 8.0), ("msdyn_resourceorganizationalunitid", unit));
            var assignment = service.Add("msdyn_resourceassignment", ("msdyn_taskid", Ref("msdyn_projecttask", task)));
            service.Add("msdyn_projecttask", ("msdyn_subject", "Build"), ("msdyn_project", projectRef), ("msdyn_wbsid", "2"),
                ("msdyn_numberofresources", 2), ("msdyn_effort", 8.0), ("msdyn_resourcecategory", role), ("msdyn_resourceorganizationalunitid", unit));
            return (task, assignment);
        }

        /// <summary>An opportunity of the order type with one line per number (null: no number).</summary>
        public static Guid AddOpportunity(IOrganizationService service, int orderType, params int?[] lineNumbers)
        {
            var opportunity = service.Add("opportunity", ("msdyn_ordertype", new OptionSetValue(orderType)));
            foreach (var number in lineNumbers)
            {
                // A null number is passed as lineitemnumber, and LineNumbers reads it back as
                // null.
                service.Add("opportunityproduct", ("opportunityid", Ref("opportunity", opportunity)), ("lineitemnumber", number));
            }
            return opportunity;
        }

        public static int?[] LineNumbers(IOrganizationService service, Guid opportunity)
        {
            // Keeps only this opportunity's lines and sorts them ascending. The default comparer
            // for int? puts null first, so unnumbered lines lead the array.
            return service.All("opportunityproduct").Where(line => RefId(line, "opportunityid") == opportunity)
                .Select(line => line.GetAttributeValue<int?>("lineitemnumber")).OrderBy(n => n).ToArray();
        }

        /// <summary>An estimate line over 6 and 7 March 2017, 16 hours, of the task (or none).</summary>
        public static Guid AddEstimate(IOrganizationService service, Guid project, Guid? task, (int Type, int Class) kind, decimal amount)
        {
            // kind supplies the transaction type and class option values, for example Time or
            // Expense.
            return service.Add("msdyn_estimateline", ("msdyn_project", Ref("msdyn_project", project)),
                ("msdyn_task", task.HasValue ? Ref("msdyn_projecttask", task.Value) : null),
                ("msdyn_transactiontype", new OptionSetValue(kind.Type)), ("msdyn_transactionclass", new OptionSetValue(kind.Class)),
                ("msdyn_quantity", 16m), ("msdyn_amount", new Money(amount)),
                ("msdyn_startdate", new DateTime(2017, 3, 6, 0, 0, 0, DateTimeKind.Utc)), ("msdyn_enddate", new DateTime(2017, 3, 8, 0, 0, 0, DateTimeKind.Utc)));
        }

        public static void AddActual(IOrganizationService service, Guid project, (int Type, int Class) kind, decimal amount)
        {
            service.Add("msdyn_actual", ("msdyn_project", Ref("msdyn_project", project)), ("msdyn_transactiontype", new OptionSetValue(kind.Type)),
                ("msdyn_transactionclass", new OptionSetValue(kind.Class)), ("msdyn_amount", new Money(amount)));
        }

        public static void AddTaskCost(IOrganizationService service, Guid project, decimal plannedCost)
        {
            // Each call adds a separate task carrying only the project and a planned cost, which
            // the cost upgrade sums into the project's planned labor cost.
            service.Add("msdyn_projecttask", ("msdyn_project", Ref("msdyn_project", project)), ("msdyn_plannedcost", new Money(plannedCost)));
        }

        /// <summary>Planned labor, planned expense, actual labor, actual expense, total planned, total actual; -1 when empty.</summary>
        public static decimal[] Costs(IOrganizationService service, Guid project)
        {
            var record = service.Get("msdyn_project", project);
            // -1 marks a field that was never written, so a 0 the script wrote can be told apart
            // from an untouched field.
            return CostFields.Select(field => record.Contains(field) ? record.GetAttributeValue<Money>(field).Value : -1m).ToArray();
        }

        /// <summary>A user whose settings name Pacific time.</summary>
        public static Guid AddPacificUser(IOrganizationService service)
        {
            var user = service.Add("systemuser", ("fullname", "Ana Lopez"));
            // The settings record and the time zone definition share timezonecode 4, which ties
            // the user to the Pacific Standard Time name.
            service.Add("usersettings", ("systemuserid", user), ("timezonecode", 4));
            service.Add("timezonedefinition", ("timezonecode", 4), ("standardname", "Pacific Standard Time"));
            return user;
        }
    }
}
