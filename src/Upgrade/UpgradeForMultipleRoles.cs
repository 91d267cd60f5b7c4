using crmquery = Microsoft.Xrm.Sdk.Query;
using ps = Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Tooling.PackageDeployment.CrmPackageExtentionBase;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;

namespace PSPackage.Upgrade
{
	public class UpgradeForMultipleRoles
	{
		private TraceLogger upgradeLogger;

		private IOrganizationService OrganizationService { get; set; }

		/// <summary>
		/// Initializes a new instance of the UpgradeForMultipleRoles class
		/// </summary>
		/// <param name="service">organization service to be used for upgrade</param>
		/// <param name="logger">Logger object to log messages for upgrade progress.</param>
		public UpgradeForMultipleRoles(IOrganizationService service, TraceLogger logger = null)
		{
			this.OrganizationService = service;
			this.upgradeLogger = logger;
		}

		/// <summary>
		/// Logs the supplied message in the supplied log upgradeLogger object
		/// </summary>
		/// <param name="message">Message to be logged</param>
		/// <param name="eventType">Severity of the supplied message</param>
		private void Log(string message, System.Diagnostics.TraceEventType eventType)
		{
			if (this.upgradeLogger != null)
			{
				this.upgradeLogger.Log(message, eventType);
			}
		}
		
		/// <summary>
		/// Converts every qualifying non-line task, or only those of one project when projectId is
		/// given, in a fixed order: mark the parents, detach their assignments, create one child
		/// per assignment, reattach the assignments, then create role-based children for tasks
		/// without assignments.
		/// </summary>
		public void Upgrade(Guid? projectId)
		{
			Log($"Getting the non line tasks for the upgrade", TraceEventType.Information);
			var nonLineTasks = this.GetNonLineTasksForUpgrade(projectId);

			// An empty result ends the upgrade before any update or create is sent.
			if (nonLineTasks != null && !nonLineTasks.Any())
				return;

			Log($"Updating the non line tasks field to false", TraceEventType.Information);
			var taskRepo = new ps.ProjectTaskRepository(this.OrganizationService);
			// Only tasks whose line-task flag is unset are written; tasks already false are left
			// as they are.
			var tasksToBeUpgraded = nonLineTasks.Where(task => !task.msdyn_IsLineTask.HasValue).Select(task => new crm.ProjectTask
			{
				msdyn_projecttaskId = task.Id,
				msdyn_IsLineTask = false
			});
			taskRepo.UpdateMultiple(tasksToBeUpgraded);

			// Gives back, by task id, the task record that the initializers read.
			var taskIdToTaskMap = nonLineTasks.ToDictionary(task => task.Id);

			Log($"Retrieving Assignments of non line tasks to upgrade", TraceEventType.Information);
			var taskAssignmentQuery = new crmquery.QueryExpression("msdyn_resourceassignment");
			taskAssignmentQuery.ColumnSet = new crmquery.ColumnSet("msdyn_taskid");
			var taskIdCondition = new crmquery.ConditionExpression("msdyn_taskid", crmquery.ConditionOperator.In, taskIdToTaskMap.Keys.ToArray());
			taskAssignmentQuery.Criteria.Conditions.Add(taskIdCondition);

			var assignmentRepo = new ps.AssignmentRepository(this.OrganizationService);
			var taskAssignments = assignmentRepo.RetrievePagedEntities(taskAssignmentQuery).ToList();
			var taskIdToAssignmentsMap = taskAssignments.GroupBy(x => x.msdyn_taskid.Id).ToDictionary(x => x.Key,x=>x.Select(assignment=>assignment.Id).ToArray());
			// These tasks get no assignment-based children; they are handled by roles and resource
			// count at the end.
			var tasksWithNoAssignments = nonLineTasks.Select(task => task.Id).Except(taskIdToAssignmentsMap.Keys).ToList();

			// Update the assignments task field to null to avoid their deletion during child task creation
			Log($"Updating {taskAssignments.Count} assignments with null task to avoid deletion of assignments during child task creation", TraceEventType.Information);
			var assignmentsToBeUpdated = taskAssignments.Select(assignment => new crm.ResourceAssignment
			{
				Id = assignment.Id,
				msdyn_taskid = null
			});
			assignmentRepo.UpdateMultiple(assignmentsToBeUpdated);

			var lineTasksToBeCreated = new List<crm.ProjectTask>();
			foreach (var taskId in taskIdToAssignmentsMap.Keys)
			{
				lineTasksToBeCreated.AddRange(this.InitializeLineTasksBasedOnAssignedResources(taskIdToTaskMap[taskId], taskIdToAssignmentsMap[taskId].Count()));
			}
			Log($"Creating {lineTasksToBeCreated.Count()} child tasks based on assignments", TraceEventType.Information);
			taskRepo.CreateMultiple(ref lineTasksToBeCreated);

			// Relies on CreateMultiple filling in the Id of each created task through the ref
			// list; children are grouped under the parent set in InitializeNewLineTask.
			var taskIdToChildTasksMap = lineTasksToBeCreated.GroupBy(lineTask => lineTask.msdyn_parenttask.Id).ToDictionary(x => x.Key, x => x.Select(childtask => childtask.Id).ToArray());

			var updatedAssignmentsForLineTasks = new List<crm.ResourceAssignment>();
			foreach (var taskId in taskIdToAssignmentsMap.Keys)
			{
				// Pairs the i-th assignment of a task with the i-th child of the same parent, so
				// the counts must match; one child was created per assignment above.
				for (int i = 0; i < taskIdToAssignmentsMap[taskId].Count(); i++)
				{
					updatedAssignmentsForLineTasks.Add(new crm.ResourceAssignment
					{
						msdyn_taskid = new EntityReference(crm.ProjectTask.EntityLogicalName,taskIdToChildTasksMap[taskId][i]),
						msdyn_resourceassignmentId = taskIdToAssignmentsMap[taskId][i]
					});
				}
			}
			// Moves each detached assignment onto its own child line task.
			assignmentRepo.UpdateMultiple(updatedAssignmentsForLineTasks);

			var linetasksForTasksWithNoAssignments = new List<crm.ProjectTask>();
			foreach (var taskId in tasksWithNoAssignments)
			{
				linetasksForTasksWithNoAssignments.AddRange(this.InitializeLineTaskBasedOnRolesAndNumberOfResources(taskIdToTaskMap[taskId]));
			}
			Log($"Creating {linetasksForTasksWithNoAssignments.Count()} child tasks based on roles and number of resources", TraceEventType.Information);
			taskRepo.CreateMultiple(ref linetasksForTasksWithNoAssignments);
		}

		/// <summary>
		/// Creates a Query to retrieve Project tasks for upgrade to multiple roles
		/// </summary>
		/// <param name="projectId">Optional parameter which uses to retrieve records for a particular project</param>
		/// <returns>Returns the retrieved list of project tasks</returns>
		private List<crm.ProjectTask> GetNonLineTasksForUpgrade(Guid? projectId)
		{
			var taskRepo = new ps.ProjectTaskRepository(this.OrganizationService);
			var query = new crmquery.QueryExpression(crm.ProjectTask.EntityLogicalName);
			query.ColumnSet = new crmquery.ColumnSet(
					"msdyn_projecttaskid",
					"msdyn_resourcecategory",
					"msdyn_numberofresources",
					"msdyn_effort",
					"msdyn_islinetask",
					"msdyn_parenttask",
					"msdyn_subject",
					"msdyn_project",
					"msdyn_scheduledstart",
					"msdyn_scheduledend",
					"msdyn_autoscheduling",
					"msdyn_wbsid",
					"msdyn_resourceorganizationalunitid"
				);
			// Tasks already flagged as line tasks are never picked up again, so rerunning the
			// upgrade does not split children.
			var nonLineTaskCondition = new crmquery.ConditionExpression("msdyn_islinetask", crmquery.ConditionOperator.NotEqual, true);
			query.Criteria.Conditions.Add(nonLineTaskCondition);

			if (projectId.HasValue)
			{
				var projectIdCondition = new crmquery.ConditionExpression("msdyn_project", crmquery.ConditionOperator.Equal, projectId.Value);
				query.Criteria.Conditions.Add(projectIdCondition);
			}

			// Inner join keeps only tasks whose project has statecode 0.
			var projectLinkEntity = new crmquery.LinkEntity(crm.ProjectTask.EntityLogicalName, "msdyn_project", "msdyn_project", "msdyn_projectid", crmquery.JoinOperator.Inner);
			projectLinkEntity.LinkCriteria.Conditions.Add(new crmquery.ConditionExpression("statecode", crmquery.ConditionOperator.Equal, 0));
			query.LinkEntities.Add(projectLinkEntity);

			return taskRepo.RetrievePagedEntities(query).ToList();
		}

		/// <summary>
		/// Initializes the line tasks for the given task based on the number of resources assigned
		/// </summary>
		/// <param name="task">Task for which the child line tasks are to be initialized</param>
		/// <param name="totalResourcesAssigned">Total number of resources assigned to the task</param>
		/// <returns>Returns the list of initialized child line tasks for the given task</returns>
		private IEnumerable<crm.ProjectTask> InitializeLineTasksBasedOnAssignedResources(crm.ProjectTask task, int totalResourcesAssigned)
		{
			var linetasks = new List<crm.ProjectTask>();
			// Treats a missing, zero or negative resource count as 1.
			var numberOfResources = task.msdyn_numberofresources.HasValue ? Math.Max(task.msdyn_numberofresources.Value, 1) : 1;
			// Integer arithmetic; for example 3 resources over 2 assignments gives 150, and 1
			// resource over 3 assignments gives 33 after truncation.
			var resourceUtilization = numberOfResources * 100 / totalResourcesAssigned;
			// Effort is at least 1 so every child gets a positive share.
			var effort = task.msdyn_Effort.HasValue ? Math.Max(task.msdyn_Effort.Value, 1) : 1;

			// Effort is split evenly; for example 10 over 4 assignments gives 2.5 per child.
			var newEffort = effort / totalResourcesAssigned;
			// Numbering starts at 1 and becomes the last WBS segment of each child.
			for (int i = 1; i <= totalResourcesAssigned; i++)
			{
				var childLineTask = this.InitializeNewLineTask(task, i, resourceUtilization, newEffort);
				linetasks.Add(childLineTask);
			}

			return linetasks;
		}

		/// <summary>
		/// Initializes the line tasks for the given task based on the roles and number of resources
		/// </summary>
		/// <param name="task">Task for which the child line tasks are to be initialized</param>
		/// <returns>Returns the list of initialized child line tasks for the given task</returns>
		private IEnumerable<crm.ProjectTask> InitializeLineTaskBasedOnRolesAndNumberOfResources(crm.ProjectTask task)
		{
			var linetasks = new List<crm.ProjectTask>();
			var numberOfResources = task.msdyn_numberofresources.HasValue ? Math.Max(task.msdyn_numberofresources.Value, 1) : 1;
			var effort = task.msdyn_Effort.HasValue ? Math.Max(task.msdyn_Effort.Value, 1) : 1;

			var newEffort = effort / numberOfResources;
			// A task with no role and a single resource gets no child tasks and stays a plain
			// non-line task.
			if (task.msdyn_resourcecategory != null || numberOfResources > 1)
			{
				for (int i = 0; i < numberOfResources; i++)
				{
					// Each child here stands for one full resource, so utilization is 100 and
					// effort is divided by the resource count; for example 9 over 3 gives 3.
					var childLineTask = this.InitializeNewLineTask(task, i + 1, 100, newEffort);
					linetasks.Add(childLineTask);
				}
			}

			return linetasks;
		}

		/// <summary>
		/// Intializes a child line task object for the given task.
		/// </summary>
		/// <param name="task">task for which child line task is to be updated</param>
		/// <param name="taskNumber">task number that is to be used as the WBS field value</param>
		/// <param name="resourceUtilization">the resource utilization value for the newline task based on the resources assigned</param>
		/// <param name="effort">the effort value for the newline task based on the resources assigned</param>
		/// <returns>Retruns the newly created lineTask object</returns>
		private crm.ProjectTask InitializeNewLineTask(crm.ProjectTask task, int taskNumber, int resourceUtilization, double effort)
		{
			var lineTask = new crm.ProjectTask();
			lineTask.msdyn_IsLineTask = true;
			lineTask.msdyn_project = task.msdyn_project;
			lineTask.msdyn_subject = task.msdyn_subject;
			// The parent reference is what Upgrade groups by to find the children created for each
			// task.
			lineTask.msdyn_parenttask = task.ToEntityReference();
			lineTask.msdyn_scheduledstart = task.msdyn_scheduledstart;
			lineTask.msdyn_scheduledend = task.msdyn_scheduledend;
			lineTask.msdyn_resourcecategory = task.msdyn_resourcecategory;
			// Appends the child number to the parent WBS, for example "1.2" and child 3 give
			// "1.2.3".
			lineTask.msdyn_WBSID = $"{task.msdyn_WBSID}.{taskNumber}";
			lineTask.msdyn_ResourceUtilization = resourceUtilization;
			lineTask.msdyn_Effort = effort;
			lineTask.msdyn_ResourceOrganizationalUnitId = task.msdyn_ResourceOrganizationalUnitId;
			lineTask.msdyn_autoscheduling = task.msdyn_autoscheduling;
			return lineTask;
		}
	}
}
