/*
 * Tests UpgradeUtility against a service built by Organization.Create, seeding workflow, solution
 * and plugin-step records through the helpers and reading back each record's statecode. Each
 * record that should change sits beside records that differ in one attribute (state, type code,
 * workflow type, stage or solution), so the assertions catch both missed and extra changes. Each
 * deactivate or disable call runs before the matching activate or enable call on the same
 * UpgradeUtility instance.
 */
using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.Connector;
using Xunit;

namespace PSPackage.Tests
{
    public class UpgradeUtilityTests
    {
        /// <summary>
        /// Calls .Value on the statecode option, so a record without statecode would fail here;
        /// every record seeded by these helpers sets one.
        /// </summary>
        private static int State(CrmServiceClient service, string entity, Guid id)
        {
            return service.Get(entity, id).GetAttributeValue<OptionSetValue>("statecode").Value;
        }

        private static Guid AddWorkflow(CrmServiceClient service, string name, int type, int state, object owner)
        {
            // A Guid owner is stored as a solutionid reference to that solution; any other value,
            // such as the int type code 10000, goes into primaryentity unchanged.
            var (key, value) = owner is Guid solution ? ("solutionid", (object)new EntityReference("solution", solution)) : ("primaryentity", owner);
            // statuscode is derived as state + 1, so state 0 gives status 1 and state 1 gives
            // status 2.
            return service.Add("workflow", ("name", name), ("type", new OptionSetValue(type)), ("statecode", new OptionSetValue(state)), ("statuscode", new OptionSetValue(state + 1)), (key, value));
        }

        private static Guid AddStep(CrmServiceClient service, string name, int stage, int state, int typeCode)
        {
            // Each step gets its own message filter, and the step's entity type code is recorded
            // only on that filter.
            var filter = service.Add("sdkmessagefilter", ("primaryobjecttypecode", typeCode));
            return service.Add("sdkmessageprocessingstep", ("name", name), ("stage", stage), ("statecode", new OptionSetValue(state)), ("sdkmessagefilterid", new EntityReference("sdkmessagefilter", filter)));
        }

        [Fact]
        public void DeactivatesActiveEntityWorkflowsThenActivatesThemAgain()
        {
            // msdyn_project has type code 10000, account 10001.
            var service = Organization.Create("msdyn_project", "account");
            var active = AddWorkflow(service, "active", 1, 1, 10000);
            var others = new[]
            {
                AddWorkflow(service, "draft", 1, 0, 10000),
                AddWorkflow(service, "other entity", 1, 1, 10001),
                AddWorkflow(service, "not a process", 2, 1, 10000),
            };
            // Captures the seeded states so the later checks can confirm these records are left
            // unchanged.
            var before = others.Select(id => State(service, "workflow", id)).ToArray();
            var utility = new UpgradeUtility(service);

            // Only the active process workflow of msdyn_project should drop to state 0.
            Assert.Equal("Draft", utility.DeactivateAllEntityWorkflows("msdyn_project"));
            Assert.Equal(0, State(service, "workflow", active));
            Assert.Equal(before, others.Select(id => State(service, "workflow", id)));

            Assert.Equal("Active", utility.ActivateAllEntityWorkflows());
            Assert.Equal(1, State(service, "workflow", active));
            Assert.Equal(before, others.Select(id => State(service, "workflow", id)));
            // Repeating the activation returns Draft instead of Active.
            Assert.Equal("Draft", utility.ActivateAllEntityWorkflows());
        }

        [Fact]
        public void ActivatesDraftWorkflowsOfFieldServiceSolution()
        {
            var service = Organization.Create("msdyn_project");
            var fieldService = service.Add("solution", ("uniquename", "fieldservice"));
            var otherSolution = service.Add("solution", ("uniquename", "other"));
            var draft = AddWorkflow(service, "draft", 1, 0, fieldService);
            var other = AddWorkflow(service, "other draft", 1, 0, otherSolution);

            // Only the draft in the fieldservice solution should move to state 1.
            Assert.Equal("Active", new UpgradeUtility(service).ActivateAllSolutionWorkflows());

            Assert.Equal(1, State(service, "workflow", draft));
            Assert.Equal(0, State(service, "workflow", other));
        }

        [Fact]
        public void DisablesEnabledEntityStepsOfStages10To40ThenEnablesThem()
        {
            var service = Organization.Create("msdyn_project", "account");
            var chosen = new[] { AddStep(service, "pre-validation", 10, 0, 10000), AddStep(service, "pre-operation", 20, 0, 10000), AddStep(service, "post-operation", 40, 0, 10000) };
            // Each untouched step differs from the chosen ones in one respect: stage 30, state 1
            // (already off), or account's type code 10001.
            var untouched = new[] { AddStep(service, "main", 30, 0, 10000), AddStep(service, "already off", 20, 1, 10000), AddStep(service, "other entity", 20, 0, 10001) };
            var utility = new UpgradeUtility(service);

            Assert.Equal("Disabled", utility.DisableAllEntityPlugins("msdyn_project"));
            Assert.All(chosen, id => Assert.Equal(1, State(service, "sdkmessageprocessingstep", id)));
            Assert.Equal(new[] { 0, 1, 0 }, untouched.Select(id => State(service, "sdkmessageprocessingstep", id)));

            // The already-off step must stay at state 1 after enabling.
            utility.EnableAllEntityPlugins();
            Assert.All(chosen, id => Assert.Equal(0, State(service, "sdkmessageprocessingstep", id)));
            Assert.Equal(new[] { 0, 1, 0 }, untouched.Select(id => State(service, "sdkmessageprocessingstep", id)));
        }

        [Fact]
        public void MissingEntityNameTypeCodeOrSolutionThrows()
        {
            var utility = new UpgradeUtility(Organization.Create("msdyn_project"));

            Assert.Throws<ArgumentException>(() => utility.DeactivateAllEntityWorkflows(""));
            Assert.Throws<ArgumentException>(() => utility.DisableAllEntityPlugins(""));
            // The service was created only with msdyn_project, so account has no type code here
            // and some exception is expected.
            Assert.ThrowsAny<Exception>(() => utility.DeactivateAllEntityWorkflows("account"));
            Assert.ThrowsAny<Exception>(() => utility.DisableAllEntityPlugins("account"));
            // No solutions were added, so the exception message must name fieldservice.
            Assert.Contains("fieldservice", Assert.ThrowsAny<Exception>(() => utility.ActivateAllSolutionWorkflows()).Message);
        }
    }
}
