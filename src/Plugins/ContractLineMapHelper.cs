using System.Linq;
using Microsoft.Dynamics.ProjectService.Common.Repository;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Dynamics.ProjectService.Plugins
{
    /// <summary>
    /// Line numbering of lines under a parent record (lineitemnumber).
    /// </summary>
    public static class ContractLineMapHelper
    {
        /// <summary>
        /// Line numbers step by 100.
        /// </summary>
        private const int LineNumberStep = 100;

        /// <summary>
        /// The parent's highest line number plus 100: 300 when the highest is 200, and 100 when no
        /// line of the parent has a number yet.
        /// </summary>
        public static int GetNewLineItemNumber(IOrganizationService service, EntityReference parent, string lineEntity, string parentAttribute)
        {
            var query = new QueryExpression(lineEntity) { ColumnSet = new ColumnSet("lineitemnumber") };
            query.Criteria.AddCondition(parentAttribute, ConditionOperator.Equal, parent.Id);
            query.Criteria.AddCondition("lineitemnumber", ConditionOperator.NotNull);

            var lines = new EntityRepository<Entity>(service).RetrievePagedEntities(query);
            return lines.Select(line => line.GetAttributeValue<int>("lineitemnumber")).DefaultIfEmpty(0).Max() + LineNumberStep;
        }
    }
}
