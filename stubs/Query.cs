// Stand-in for the organization SDK's query classes (Microsoft.Xrm.Sdk.Query): QueryExpression,
// FetchExpression and their parts, as PSPackage builds them.
using System.Collections;
using System.Linq;

namespace Microsoft.Xrm.Sdk.Query
{
    /// <summary>
    /// Only six of the SDK's operators are here, and their numbers differ from the SDK's. For
    /// example, Null is 2 here but 12 in the SDK, so an int cast to or from this enum names a
    /// different operator than it would there.
    /// </summary>
    public enum ConditionOperator
    {
        Equal,
        NotEqual,
        Null,
        NotNull,
        In,
        BeginsWith
    }

    public enum LogicalOperator
    {
        And,
        Or
    }

    /// <summary>
    /// Only Inner is defined in this stub, while the SDK's JoinOperator also has LeftOuter, Natural
    /// and further join kinds.
    /// </summary>
    public enum JoinOperator
    {
        Inner
    }

    public abstract class QueryBase
    {
    }

    public class FetchExpression : QueryBase
    {
        public FetchExpression(string query)
        {
            Query = query;
        }

        public string Query { get; set; }
    }

    public class QueryExpression : QueryBase
    {
        public QueryExpression()
        {
            ColumnSet = new ColumnSet();
            Criteria = new FilterExpression();
            LinkEntities = new DataCollection<LinkEntity>();
            PageInfo = new PagingInfo();
        }

        public QueryExpression(string entityName) : this()
        {
            EntityName = entityName;
        }

        public string EntityName { get; set; }

        public ColumnSet ColumnSet { get; set; }

        public FilterExpression Criteria { get; set; }

        public DataCollection<LinkEntity> LinkEntities { get; private set; }

        public PagingInfo PageInfo { get; set; }

        public LinkEntity AddLink(string linkToEntityName, string linkFromAttributeName, string linkToAttributeName, JoinOperator joinOperator)
        {
            var link = new LinkEntity(EntityName, linkToEntityName, linkFromAttributeName, linkToAttributeName, joinOperator);
            LinkEntities.Add(link);
            return link;
        }
    }

    public class ColumnSet
    {
        public ColumnSet()
        {
            Columns = new DataCollection<string>();
        }

        public ColumnSet(bool allColumns) : this()
        {
            AllColumns = allColumns;
        }

        public ColumnSet(params string[] columns) : this()
        {
            Columns.AddRange(columns);
        }

        public bool AllColumns { get; set; }

        public DataCollection<string> Columns { get; private set; }

        public void AddColumn(string column)
        {
            Columns.Add(column);
        }

        public void AddColumns(params string[] columns)
        {
            Columns.AddRange(columns);
        }
    }

    public class FilterExpression
    {
        public FilterExpression()
        {
            Conditions = new DataCollection<ConditionExpression>();
            Filters = new DataCollection<FilterExpression>();
        }

        public FilterExpression(LogicalOperator filterOperator) : this()
        {
            FilterOperator = filterOperator;
        }

        public LogicalOperator FilterOperator { get; set; }

        public DataCollection<ConditionExpression> Conditions { get; private set; }

        public DataCollection<FilterExpression> Filters { get; private set; }

        public void AddCondition(ConditionExpression condition)
        {
            Conditions.Add(condition);
        }

        public void AddCondition(string attributeName, ConditionOperator conditionOperator, params object[] values)
        {
            Conditions.Add(new ConditionExpression(attributeName, conditionOperator, values));
        }

        public void AddFilter(FilterExpression childFilter)
        {
            Filters.Add(childFilter);
        }
    }

    public class ConditionExpression
    {
        public ConditionExpression()
        {
            Values = new DataCollection<object>();
        }

        public ConditionExpression(string attributeName, ConditionOperator conditionOperator) : this()
        {
            AttributeName = attributeName;
            Operator = conditionOperator;
        }

        /// <summary>A collection (not a string) given as the single value becomes the list of values.</summary>
        public ConditionExpression(string attributeName, ConditionOperator conditionOperator, object value)
            : this(attributeName, conditionOperator, new[] { value })
        {
        }

        public ConditionExpression(string attributeName, ConditionOperator conditionOperator, params object[] values)
            : this(attributeName, conditionOperator)
        {
            if (values != null && values.Length == 1 && values[0] is IEnumerable list && !(values[0] is string))
            {
                values = list.Cast<object>().ToArray();
            }
            if (values != null)
            {
                Values.AddRange(values);
            }
        }

        public string EntityName { get; set; }

        public string AttributeName { get; set; }

        public ConditionOperator Operator { get; set; }

        public DataCollection<object> Values { get; private set; }
    }

    public class LinkEntity
    {
        public LinkEntity()
        {
            Columns = new ColumnSet();
            LinkCriteria = new FilterExpression();
        }

        /// <summary>
        /// The linkFromEntityName argument is dropped and there is no LinkFromEntityName property
        /// in this stub. The SDK's LinkEntity keeps the from-entity name, which AddLink fills from
        /// the query's EntityName.
        /// </summary>
        public LinkEntity(string linkFromEntityName, string linkToEntityName, string linkFromAttributeName, string linkToAttributeName, JoinOperator joinOperator)
            : this()
        {
            LinkToEntityName = linkToEntityName;
            LinkFromAttributeName = linkFromAttributeName;
            LinkToAttributeName = linkToAttributeName;
            JoinOperator = joinOperator;
        }

        public string LinkToEntityName { get; set; }

        public string LinkFromAttributeName { get; set; }

        public string LinkToAttributeName { get; set; }

        public JoinOperator JoinOperator { get; set; }

        public string EntityAlias { get; set; }

        public ColumnSet Columns { get; set; }

        public FilterExpression LinkCriteria { get; set; }
    }

    public class PagingInfo
    {
        public int PageNumber { get; set; }

        public int Count { get; set; }

        public string PagingCookie { get; set; }
    }
}
