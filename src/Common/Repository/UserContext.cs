using System;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Dynamics.ProjectService.Common.Repository
{
    /// <summary>
    /// Settings of a user.
    /// </summary>
    public static class UserContext
    {
        /// <summary>
        /// The user's time zone: the user's usersettings record (found by systemuserid) gives
        /// timezonecode, and the timezonedefinition with that code gives the Windows standard name
        /// (e.g. "Pacific Standard Time") that TimeZoneInfo resolves, on Linux too.
        /// </summary>
        public static TimeZoneInfo GetTimeZoneInfoForUser(IOrganizationService service, Guid userId)
        {
            var query = new QueryExpression("timezonedefinition") { ColumnSet = new ColumnSet("standardname") };
            var settings = query.AddLink("usersettings", "timezonecode", "timezonecode", JoinOperator.Inner);
            settings.LinkCriteria.AddCondition("systemuserid", ConditionOperator.Equal, userId);

            var definition = service.RetrieveMultiple(query).Entities.First();
            return TimeZoneInfo.FindSystemTimeZoneById(definition.GetAttributeValue<string>("standardname"));
        }
    }
}
