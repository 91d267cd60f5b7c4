/*
 * Switches plugin steps and workflows off and back on around an upgrade. The ids it changes are
 * recorded in per-instance lists, so a later call can reverse exactly what earlier calls did.
 * Disabling resolves an entity's object type code, fetches its matching active steps or workflows,
 * sets each one's state and records the id. The enable and activate calls replay those recorded
 * ids and then clear the lists. Each mutating call except EnableAllEntityPlugins ends in
 * ValidateStateCode, which re-reads the records and sums them up as one status string. The
 * reversing call must therefore use the same instance as the disabling call.
 */
namespace PSPackage
{
    using Microsoft.Xrm.Sdk;
    using Microsoft.Xrm.Sdk.Messages;
    using Microsoft.Xrm.Sdk.Query;
    using System;
    using System.Collections.Generic;
    using Microsoft.Crm.Sdk.Messages;

    /// <summary>
    /// Performs Upgrade tasks.
    /// </summary>
    public class UpgradeUtility
    {
        /// <summary>
        /// Store the organization service proxy.
        /// </summary>
        private IOrganizationService orgProxy;

        /// <summary>
        /// Stores a list of disabled plugins.
        /// </summary>
        private List<Guid> pluginsDisabled;

        /// <summary>
        /// Stores a list of enabled plugins.
        /// </summary>
        private List<Guid> enabledPlugins;

        /// <summary>
        /// Stores a list of disabled workflows.
        /// </summary>
        private List<Guid> workflowsDisabled;

        /// <summary>
        /// Stores a list of enabled workflows.
        /// </summary>
        private List<Guid> enabledWorkflows;

        /// <summary>
        /// Stores a dictionary of results.
        /// </summary>
        private Dictionary<string, int> results;

        /// <summary>
        /// Service Response.
        /// </summary>
        private OrganizationResponse response;

        /// <summary>
        /// Constructor.
        /// </summary>
        public UpgradeUtility(IOrganizationService orgProxy)
        {
            // Every query and state change in this class goes through this service.
            this.orgProxy = orgProxy;
            // The id lists start empty. On a fresh instance, EnableAllEntityPlugins therefore does
            // nothing, and ActivateAllEntityWorkflows returns the summary for no ids, which is
            // "Draft".
            pluginsDisabled = new List<Guid>();
            enabledPlugins = new List<Guid>();

            workflowsDisabled = new List<Guid>();
            enabledWorkflows = new List<Guid>();
            results = new Dictionary<string, int>();
            response = new OrganizationResponse();
        }

        /// <summary>
        /// Deactivate all the active workflows for an entity.
        /// </summary>
        /// <returns>State of workfow</returns>
        public string DeactivateAllEntityWorkflows(string workflowPrimaryEntityNames)
        {
            // A null or empty name is rejected before any metadata call is made.
            if (string.IsNullOrEmpty(workflowPrimaryEntityNames))
            {
                throw new ArgumentException("Primary Entity Names can not be empty");
            }

            // Workflows store their primary entity as a type code, so the logical name is resolved
            // through entity metadata.
            int workflowObjectTypeCode = GetEntityObjectTypeCode(workflowPrimaryEntityNames);

            // A code of -1 is reported as an ArgumentException that names the entity.
            if (workflowObjectTypeCode == -1)
            {
                throw new ArgumentException("ObjectTypeCode for " + workflowPrimaryEntityNames + " can not be found");
            }

            // Only activated definition workflows on this entity are returned, from a single
            // RetrieveMultiple call.
            EntityCollection workflows = GetWorkflows(workflowObjectTypeCode);

            foreach (Entity workflow in workflows.Entities)
            {
                // Each deactivated id is appended to workflowsDisabled, so
                // ActivateAllEntityWorkflows can restore it later.
                DeactivateWorkflow(workflow.Id, workflowObjectTypeCode);
            }

            // workflowsDisabled accumulates across calls, so the summary also covers workflows
            // deactivated by earlier calls. It reads "Draft" unless any recorded workflow still
            // has statecode 1.
            return ValidateStateCode(workflowsDisabled, "workflow");
        }

        /// <summary>
        /// Activate all the workflows that were deactivated.
        /// </summary>
        /// <returns>State of the workflow.</returns>
        public string ActivateAllEntityWorkflows()
        {
            List<Guid> enabledList = new List<Guid>();

            // An empty list passes this check. Nothing is activated, and the summary for no ids is
            // "Draft".
            if (workflowsDisabled == null)
            {
                throw new SystemException("No Workflows disabled");
            }

            foreach (var item in workflowsDisabled)
            {
                // ActivateWorkflow also records the id in enabledWorkflows, but that list is
                // cleared just below.
                ActivateWorkflow(item);
                enabledList.Add(item);
            }

            // Both lists are reset, so a second call activates nothing. The summary is built from
            // the local enabledList, which was filled before the reset.
            workflowsDisabled = new List<Guid>();
            enabledWorkflows = new List<Guid>();

            return ValidateStateCode(enabledList, "workflow");
        }

        /// <summary>
        /// Activate all the draft workflows of the solution.
        /// </summary>
        /// <returns>State of the workflow.</returns>
        public string ActivateAllSolutionWorkflows()
        {
            // Looks up the solution whose uniquename is "fieldservice" and takes its draft
            // definition workflows; if that solution is absent, an exception is thrown. Each
            // workflow is set to Activated.
            EntityCollection workflows = GetWorkflows(GetSolutionGuidID("solution", "fieldservice"));
            foreach (Entity workflow in workflows.Entities)
            {
                ActivateWorkflow(workflow.Id);
                if (!enabledWorkflows.Contains(workflow.Id))
                    enabledWorkflows.Add(workflow.Id);
            }

            // enabledWorkflows still holds ids activated by earlier calls that have not been
            // deactivated since, so they count toward the "Active" or "Draft" result.
            return ValidateStateCode(enabledWorkflows, "workflow");
        }

        /// <summary>
        /// Disable all the enabled plugins form an entity.
        /// </summary>
        /// <returns>State of the plug-ins.</returns>
        public string DisableAllEntityPlugins(string entityLogicalName)
        {
            // A null or empty name throws ArgumentException inside this lookup.
            int pluginObjectTypeCode = GetEntityObjectTypeCode(entityLogicalName);

            if (pluginObjectTypeCode == -1)
            {
                throw new ArgumentException("ObjectTypeCode for  " + entityLogicalName + " can not be found");
            }

            // Selects enabled steps (statecode 0) at pre-validation, pre-operation or
            // post-operation stage whose message filter has this entity as its primary type.
            EntityCollection pluginSteps = GetSDKMessages(pluginObjectTypeCode);

            foreach (var step in pluginSteps.Entities)
            {
                // Each step is recorded in pluginsDisabled and dropped from enabledPlugins.
                DisablePlugin(step.Id);
            }

            // Returns "Disabled" unless any recorded step still reads statecode 0. For example,
            // three steps with states 1, 1 and 0 give "Enabled".
            return ValidateStateCode(pluginsDisabled, "sdkmessageprocessingstep");
        }

        /// <summary>
        /// Enable all the plugins that were disabled.
        /// </summary>
        public void EnableAllEntityPlugins()
        {
            if (pluginsDisabled != null)
            {
                List<Guid> enabledList = new List<Guid>();

                foreach (var item in pluginsDisabled)
                {
                    // Ids already in enabledPlugins are skipped. EnablePlugin adds each id it
                    // handles, so if an id appears twice in pluginsDisabled, the first pass
                    // enables it and the second is skipped.
                    if (!enabledPlugins.Contains(item))
                    {
                        EnablePlugin(item);
                        enabledList.Add(item);
                    }
                }

                // Both lists are cleared, so the next disable and enable cycle starts from
                // nothing. Unlike the workflow methods, this one returns no state summary.
                pluginsDisabled = new List<Guid>();
                enabledPlugins = new List<Guid>();
            }
        }

        /// <summary>
        /// Gets the Object type code of an entity.
        /// </summary>
        /// <returns>ObjectTypeCode for an entity</returns>
        /// <param name="entityLogicalName"> logical name of the entity</param>
        private int GetEntityObjectTypeCode(string entityLogicalName)
        {
            if (string.IsNullOrEmpty(entityLogicalName))
            {
                throw new ArgumentException("Entity Logical Name can not be empty");
            }

            RetrieveEntityRequest request = new RetrieveEntityRequest();
            request.LogicalName = entityLogicalName;
            // If the entity does not exist, the service call throws a fault and the method does
            // not reach the return.
            RetrieveEntityResponse response = (RetrieveEntityResponse)orgProxy.Execute(request);
            // The metadata's ObjectTypeCode is returned as is.
            return response.EntityMetadata.ObjectTypeCode.Value;
        }

        /// <summary>
        /// Gets all the workflows of an entity.
        /// </summary>
        /// <returns>Entity Collection of workflows</returns>
        private EntityCollection GetWorkflows(int entityObjectTypeCode)
        {
            // A type of 1 keeps workflow definitions only, and a statecode of 1 keeps activated
            // ones. The object type code is compared against primaryentity.
            string fetchXml = string.Format(
                @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' returntotalrecordCount='true'>
                    <entity name='workflow'>
                    <attribute name='primaryentity' />
                    <attribute name='statuscode' />
                    <attribute name='statecode' />
                    <attribute name='workflowid' />
                    <attribute name='name' />
                    <attribute name='type' />
                        <filter type='and'> 
                        <condition value='1' operator='eq' attribute='type'/> 
                        <condition value='1' operator='eq' attribute='statecode'/>                         
                        <condition attribute='primaryentity' operator='eq' value='{0}' /> 
                        </filter>                                   
                    </entity>
                </fetch>", entityObjectTypeCode);
            // This is a single RetrieveMultiple call with no paging loop.
            return orgProxy.RetrieveMultiple(new FetchExpression(fetchXml));
        }

        /// <summary>
        /// Gets all the Workflows of a solution.
        /// </summary>
        /// <returns>Entity Collection of workflows</returns>
        public EntityCollection GetWorkflows(Guid solutionGuidId)
        {
            // Same shape as the type-code overload, but it keeps draft workflows (statecode 0)
            // that belong to the given solution id.
            string fetchXml = string.Format(
                @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' returntotalrecordCount='true'>
                    <entity name='workflow'>
                    <attribute name='primaryentity' />
                    <attribute name='statuscode' />
                    <attribute name='statecode' />
                    <attribute name='workflowid' />
                    <attribute name='solutionid' />
                    <attribute name='name' />
                    <attribute name='type' />
                        <filter type='and'> 
                        <condition value='1' operator='eq' attribute='type'/> 
                        <condition value='0' operator='eq' attribute='statecode'/>                         
                        <condition attribute='solutionid' operator='eq' value='{0}' /> 
                        </filter>                                   
                    </entity>
                </fetch>", solutionGuidId);
            return orgProxy.RetrieveMultiple(new FetchExpression(fetchXml));
        }

        /// <summary>
        /// Gets a list of enabled plugin steps registered on an entity.
        /// </summary>
        /// <returns>EntityCollection of plugin steps.</returns>
        /// <param name="entityObjectTypeCode">Object type code of the entity.</param>
        private EntityCollection GetSDKMessages(int entityObjectTypeCode)
        {
            // Joins each step to its sdkmessagefilter so that steps can be matched by the filter's
            // primary object type code. The stage values 10, 20 and 40 are pre-validation,
            // pre-operation and post-operation.
            string fetchXml = string.Format(
                    @"<fetch version='1.0' output-format='xml-platform' mapping='logical' distinct='false' returntotalrecordCount='true'>
                    <entity name='sdkmessageprocessingstep'>
                    <attribute name='name' />
                    <attribute name='statuscode' />
                    <attribute name='statecode' />
                    <attribute name='stage' />
                    <attribute name='sdkmessagefilterid' />
                    <attribute name='sdkmessageid' />
                        <filter type='and'>
                            <condition attribute='stage' operator='in'>
                                <value>10</value>
                                <value>20</value>
                                <value>40</value>
                            </condition>
                            <condition attribute='statecode' operator='eq' value='0'/>                            
                        </filter>
                        <link-entity name='sdkmessagefilter' from='sdkmessagefilterid' to='sdkmessagefilterid' alias='a1'>
                            <attribute name='secondaryobjecttypecode' />
                            <attribute name='primaryobjecttypecode' />
                                <filter type='and'>
                                <condition attribute='primaryobjecttypecode' operator='eq' value='{0}' />
                                </filter>
                        </link-entity>
                    </entity>
                </fetch>", entityObjectTypeCode);

            return orgProxy.RetrieveMultiple(new FetchExpression(fetchXml));
        }

        /// <summary>
        /// Gets entities by entity name.
        /// </summary>
        /// <returns>Entity Collection</returns>
        /// <param name="entityLogicalName">logical name of an entity</param>
        /// <param name="entityName">name of an entity</param>
        private EntityCollection GetEntities(string entityLogicalName, string entityName)
        {
            // Whitespace-only values are rejected as well as null and empty ones.
            if (string.IsNullOrWhiteSpace(entityName) || string.IsNullOrWhiteSpace(entityLogicalName))
            {
                throw new ArgumentException("Parameter can not be null.", "entityName");
            }

            QueryExpression query = new QueryExpression(entityLogicalName);
            ColumnSet columnSet = new ColumnSet();
            columnSet.AddColumns("name");
            query.ColumnSet = columnSet;
            // Matches on an exact name and returns every record with that name.
            query.Criteria.AddCondition(new ConditionExpression("name", ConditionOperator.Equal, entityName));

            return orgProxy.RetrieveMultiple(query);
        }

        /// <summary>
        /// Gets solution by solution name.
        /// </summary>
        /// <returns>Entity Collection</returns>
        /// <param name="entityLogicalName">logical name of a solution</param>
        /// <param name="entityUniqueName">unique name</param>
        private EntityCollection GetSolutionEntities(string entityLogicalName, string entityUniqueName)
        {
            if (string.IsNullOrWhiteSpace(entityUniqueName) || string.IsNullOrWhiteSpace(entityLogicalName))
            {
                throw new ArgumentException("Parameter can not be null.", "entityName");
            }

            QueryExpression query = new QueryExpression(entityLogicalName);
            ColumnSet columnSet = new ColumnSet();
            columnSet.AddColumns("uniquename");
            query.ColumnSet = columnSet;
            // Matches on an exact uniquename, which is how solutions are looked up by
            // GetSolutionGuidID.
            query.Criteria.AddCondition(new ConditionExpression("uniquename", ConditionOperator.Equal, entityUniqueName));

            return orgProxy.RetrieveMultiple(query);
        }

        /// <summary>
        /// Gets Guid ID of an entity about its logical name and entity name.
        /// </summary>
        /// <returns>Guid Id of an entity.</returns>
        /// <param name="entityType">Logical name of an entity.</param>
        /// <param name="entityName">Name of the entity.</param>
        private Guid GetGuidID(string entityType, string entityName)
        {
            if (string.IsNullOrWhiteSpace(entityName) || string.IsNullOrWhiteSpace(entityType))
            {
                throw new ArgumentException("Parameter can not be null.", "entityName");
            }

            EntityCollection entities = GetEntities(entityType, entityName);

            // A null result or an empty result both throw, so callers always get a real id.
            if (entities == null || entities.Entities.Count == 0)
            {
                throw new Exception("No Entites found for " + entityName);
            }

            // The query sets no ordering, so when several records share the name, the first one
            // returned is used.
            return entities.Entities[0].Id;
        }

        /// <summary>
        /// Gets the solution id
        /// </summary>
        /// <param name="entityLogicalName">logical name of a solution</param>
        /// <param name="entityUniqueName">unique name</param>
        /// <returns>Guid Id of the solution.</returns>
        public Guid GetSolutionGuidID(string entityLogicalName, string entityUniqueName)
        {
            if (string.IsNullOrWhiteSpace(entityUniqueName) || string.IsNullOrWhiteSpace(entityLogicalName))
            {
                throw new ArgumentException("Parameter can not be null.", "entityName");
            }

            EntityCollection entities = GetSolutionEntities(entityLogicalName, entityUniqueName);

            // Solutions are matched on uniquename; a missing solution throws here, before any
            // workflow query runs.
            if (entities == null || entities.Entities.Count == 0)
            {
                throw new Exception("No Entites found for " + entityUniqueName);
            }

            return entities.Entities[0].Id;
        }

        /// <summary>
        /// Validates the state code for workflows and plug-ins.
        /// </summary>
        /// <returns>The state code.</returns>
        /// <param name="guidIds">Guid Ids.</param>
        /// <param name="entityLogicalName">Entity logical name.</param>
        private string ValidateStateCode(List<Guid> guidIds, string entityLogicalName)
        {
            // Issues one Retrieve per id and reads only the name and statecode.
            Dictionary<string, int> entityState = new Dictionary<string, int>();
            RetrieveRequest request = new RetrieveRequest();
            RetrieveResponse response = new RetrieveResponse();
            string status = string.Empty;
            request.ColumnSet = new ColumnSet();
            request.ColumnSet.AddColumn("statecode");
            request.ColumnSet.AddColumns("name");

            foreach (var item in guidIds)
            {
                request.Target = new EntityReference(entityLogicalName, item);
                response = (RetrieveResponse)orgProxy.Execute(request);

                // States are keyed by name, so when two records share a name only the first one
                // read counts toward the result.
                if (!entityState.ContainsKey(response.Entity.GetAttributeValue<string>("name")))
                {
                    entityState.Add(response.Entity.GetAttributeValue<string>("name"), response.Entity.GetAttributeValue<OptionSetValue>("statecode").Value);
                }
            }

            // For workflows the result is "Active" if any state is 1, otherwise "Draft". For
            // plugin steps it is "Enabled" if any state is 0, otherwise "Disabled". Any other
            // logical name returns an empty string.
            switch (entityLogicalName)
            {
                case "workflow":
                    if (entityState.ContainsValue(1))
                    {
                        status = "Active";
                    }
                    else
                    {
                        status = "Draft";
                    }

                    break;

                case "sdkmessageprocessingstep":
                    if (entityState.ContainsValue(0))
                    {
                        status = "Enabled";
                    }
                    else
                    {
                        status = "Disabled";
                    }

                    break;

                default:
                    break;
            }

            return status;
        }

        /// <summary>
        /// Activates a workflows.
        /// </summary>
        /// <param name="_workflowGuidID">Guid ID of the workflow to be activated.</param>
        private void ActivateWorkflow(Guid _workflowGuidID)
        {
            SetStateRequest workflowSetStateRequest;
            // State 1 with status Activated switches the workflow on.
            workflowSetStateRequest = new SetStateRequest()
            {
                EntityMoniker = new EntityReference
                {
                    Id = _workflowGuidID,
                    LogicalName = "workflow",
                },
                State = new OptionSetValue(1),//Activated
                Status = new OptionSetValue((int)workflow_statuscode.Activated),
            };
            orgProxy.Execute(workflowSetStateRequest);

            // The id is added without a duplicate check, so the same workflow can appear in
            // enabledWorkflows more than once.
            enabledWorkflows.Add(_workflowGuidID);
        }

        /// <summary>
        /// Deactivates a workflows.
        /// </summary>
        /// <param name="workflowGuidId">Guid ID of the workflow to be deactivated.</param>
        /// <param name="objectTypeCode">Object type code of the workflow's entity.</param>
        private void DeactivateWorkflow(Guid workflowGuidId, int objectTypeCode)
        {
            SetStateRequest workflowSetStateRequest;
            // State 0 with status Draft switches the workflow off.
            workflowSetStateRequest = new SetStateRequest()
            {
                EntityMoniker = new EntityReference
                {
                    Id = workflowGuidId,
                    LogicalName = "workflow",
                },
                State = new OptionSetValue(0),
                Status = new OptionSetValue((int)workflow_statuscode.Draft),
            };
            orgProxy.Execute(workflowSetStateRequest);

            // Recording the id here is what lets ActivateAllEntityWorkflows turn the workflow back
            // on later.
            workflowsDisabled.Add(workflowGuidId);

            // Removing the id keeps enabledWorkflows from listing a workflow that is now in draft.
            if (enabledWorkflows.Contains(workflowGuidId))
            {
                enabledWorkflows.Remove(workflowGuidId);
            }
        }

        /// <summary>
        /// Enables a plugin step.
        /// </summary>
        /// <param name="pluginGuidId">Guid ID of a plugin step.</param>
        private void EnablePlugin(Guid pluginGuidId)
        {
            // State 0 with status 1 enables a plugin step.
            orgProxy.Execute(new SetStateRequest()
            {
                EntityMoniker = new EntityReference
                {
                    Id = pluginGuidId,
                    LogicalName = "sdkmessageprocessingstep",
                },
                State = new OptionSetValue(0),
                Status = new OptionSetValue(1),
            });

            // Recording the id here lets EnableAllEntityPlugins skip it if it appears again.
            enabledPlugins.Add(pluginGuidId);
        }

        /// <summary>
        /// Disable a plugin step.
        /// </summary>
        /// <param name="pluginGuidId">Guid ID of a plugin step.</param>
        private void DisablePlugin(Guid pluginGuidId)
        {
            // State 1 with status 2 disables a plugin step.
            orgProxy.Execute(new SetStateRequest()
            {
                EntityMoniker = new EntityReference
                {
                    Id = pluginGuidId,
                    LogicalName = "sdkmessageprocessingstep",
                },
                State = new OptionSetValue(1),
                Status = new OptionSetValue(2),
            });

            pluginsDisabled.Add(pluginGuidId);

            // Removing the id means a later EnableAllEntityPlugins call will re-enable this step
            // rather than skip it.
            if (enabledPlugins.Contains(pluginGuidId))
            {
                enabledPlugins.Remove(pluginGuidId);
            }
        }
    }
}
