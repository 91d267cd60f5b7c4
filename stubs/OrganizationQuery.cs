// Stand-in for the organization server's query processing: answers QueryExpression and FetchXML
// over the records held by CrmServiceClient, with joins, filters, aliases and paging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    /// <summary>
    /// A query as a tree of entities: the root (alias "") and its links. A link without an alias
    /// is known by its entity name, so its columns come back as "name.attribute".
    /// </summary>
    internal class QueryNode
    {
        public string Name;
        public string Alias = string.Empty;
        public bool AllColumns;
        public List<KeyValuePair<string, string>> Columns = new List<KeyValuePair<string, string>>();
        public FilterExpression Filter;
        public string ParentAttribute;
        public string ChildAttribute;
        public bool Outer;
        public List<QueryNode> Links = new List<QueryNode>();

        public string PrimaryId
        {
            get { return Name + "id"; }
        }

        public IEnumerable<QueryNode> Descendants()
        {
            return Links.SelectMany(l => new[] { l }.Concat(l.Descendants()));
        }
    }

    internal static class OrganizationQuery
    {
        /// <summary>Runs a query; count and page, when given, replace the query's own paging (pages are numbered from 1).</summary>
        public static EntityCollection Run(List<Entity> records, QueryBase query, int? count, int? page)
        {
            QueryNode root;
            if (query is QueryExpression expression)
            {
                root = FromQueryExpression(expression);
                count = count ?? expression.PageInfo?.Count;
                page = page ?? expression.PageInfo?.PageNumber;
            }
            else
            {
                // Only count and page are read from the fetch element. Attributes such as
                // distinct, top or aggregate, which the real server honours, are ignored.
                var fetch = XElement.Parse(((FetchExpression)query).Query);
                root = FromFetch(fetch.Element("entity"), null);
                count = count ?? (int?)fetch.Attribute("count");
                page = page ?? (int?)fetch.Attribute("page");
            }

            var names = new Dictionary<string, string> { [root.Name] = string.Empty };
            foreach (var link in root.Descendants())
            {
                names[link.Alias] = link.Alias;
                names.TryAdd(link.Name, link.Alias);
            }

            // Rows come out in stored order. QueryExpression Orders, Distinct and TopCount are
            // never read, while the real server applies them.
            var rows = records.Where(r => r.LogicalName == root.Name)
                .Select(r => new Dictionary<string, Entity> { [string.Empty] = r }).ToList();
            foreach (var link in root.Links)
            {
                rows = Join(records, rows, link, string.Empty, names);
            }
            rows = rows.Where(row => Matches(root.Filter, row, string.Empty, names)).ToList();

            var result = new EntityCollection();
            var size = count ?? 0;
            var number = Math.Max(page ?? 1, 1);
            if (size > 0)
            {
                // MoreRecords is worked out from the full row count. PagingCookie is never set,
                // unlike the real server, which returns a cookie for the next page.
                result.MoreRecords = rows.Count > number * size;
                rows = rows.Skip((number - 1) * size).Take(size).ToList();
            }
            result.Entities.AddRange(rows.Select(row => Output(root, row)));
            return result;
        }

        /// <summary>A copy of a record with the asked columns and its primary id attribute.</summary>
        public static Entity Project(Entity record, ColumnSet columns)
        {
            var node = new QueryNode { Name = record.LogicalName, AllColumns = columns.AllColumns };
            node.Columns.AddRange(columns.Columns.Select(c => new KeyValuePair<string, string>(c, null)));
            return Output(node, new Dictionary<string, Entity> { [string.Empty] = record });
        }

        public static object CopyValue(object value)
        {
            switch (value)
            {
                case EntityReference r: return new EntityReference(r.LogicalName, r.Id);
                case OptionSetValue o: return new OptionSetValue(o.Value);
                case Money m: return new Money(m.Value);
                default: return value;
            }
        }

        private static QueryNode FromQueryExpression(QueryExpression query)
        {
            var root = new QueryNode { Name = query.EntityName, Filter = query.Criteria };
            AddColumns(root, query.ColumnSet);
            AddLinks(root, query.LinkEntities);
            return root;
        }

        private static void AddColumns(QueryNode node, ColumnSet columns)
        {
            if (columns != null)
            {
                node.AllColumns = columns.AllColumns;
                node.Columns.AddRange(columns.Columns.Select(c => new KeyValuePair<string, string>(c, null)));
            }
        }

        private static void AddLinks(QueryNode parent, IEnumerable<LinkEntity> links)
        {
            foreach (var link in links)
            {
                // JoinOperator is never read, so a LeftOuter link from a QueryExpression joins as
                // an inner join here, unlike on the real server.
                var node = new QueryNode
                {
                    Name = link.LinkToEntityName,
                    Alias = link.EntityAlias ?? link.LinkToEntityName,
                    Filter = link.LinkCriteria,
                    ParentAttribute = link.LinkFromAttributeName,
                    ChildAttribute = link.LinkToAttributeName
                };
                AddColumns(node, link.Columns);
                parent.Links.Add(node);
            }
        }

        /// <summary>An entity or link-entity element; a link's missing from/to default to the primary ids.</summary>
        private static QueryNode FromFetch(XElement element, QueryNode parent)
        {
            var node = new QueryNode { Name = (string)element.Attribute("name") };
            if (parent != null)
            {
                node.Alias = (string)element.Attribute("alias") ?? node.Name;
                node.ChildAttribute = (string)element.Attribute("from") ?? node.PrimaryId;
                node.ParentAttribute = (string)element.Attribute("to") ?? parent.PrimaryId;
                node.Outer = (string)element.Attribute("link-type") == "outer";
            }
            foreach (var child in element.Elements())
            {
                switch (child.Name.LocalName)
                {
                    case "attribute":
                        node.Columns.Add(new KeyValuePair<string, string>((string)child.Attribute("name"), (string)child.Attribute("alias")));
                        break;
                    case "filter":
                        node.Filter = FromFetchFilter(child);
                        break;
                    case "link-entity":
                        node.Links.Add(FromFetch(child, node));
                        break;
                    default:
                        // Elements that real FetchXML accepts, such as order or all-attributes,
                        // throw here.
                        throw new NotSupportedException($"FetchXML element <{child.Name.LocalName}> is not supported.");
                }
            }
            // A root entity that names no attribute returns them all.
            node.AllColumns |= parent == null && node.Columns.Count == 0;
            return node;
        }

        private static FilterExpression FromFetchFilter(XElement element)
        {
            var filter = new FilterExpression((string)element.Attribute("type") == "or" ? LogicalOperator.Or : LogicalOperator.And);
            foreach (var child in element.Elements())
            {
                // Every child is read as a condition, so a nested filter element, which real
                // FetchXML allows, falls to the default case and throws.
                var op = (string)child.Attribute("operator");
                ConditionOperator conditionOperator;
                switch (op)
                {
                    case "eq": conditionOperator = ConditionOperator.Equal; break;
                    case "null": conditionOperator = ConditionOperator.Null; break;
                    case "not-null": conditionOperator = ConditionOperator.NotNull; break;
                    case "in": conditionOperator = ConditionOperator.In; break;
                    // Only eq, null, not-null and in are understood here. The real server accepts
                    // many more FetchXML operators.
                    default: throw new NotSupportedException($"FetchXML operator '{op}' is not supported.");
                }
                var condition = new ConditionExpression((string)child.Attribute("attribute"), conditionOperator)
                {
                    EntityName = (string)child.Attribute("entityname")
                };
                if (child.Attribute("value") != null)
                {
                    condition.Values.Add((string)child.Attribute("value"));
                }
                condition.Values.AddRange(child.Elements("value").Select(v => (object)v.Value));
                filter.AddCondition(condition);
            }
            return filter;
        }

        /// <summary>Joins each row to the link's matching records, as a database would.</summary>
        private static List<Dictionary<string, Entity>> Join(List<Entity> records, List<Dictionary<string, Entity>> rows, QueryNode link, string parentKey, Dictionary<string, string> names)
        {
            var candidates = records.Where(r => r.LogicalName == link.Name)
                .Select(r => new { Key = Canon(Value(r, link.ChildAttribute)), Record = r })
                .Where(c => c.Key != null)
                .ToLookup(c => c.Key, c => c.Record);
            var joined = new List<Dictionary<string, Entity>>();
            foreach (var row in rows)
            {
                var parent = row[parentKey];
                var key = parent == null ? null : Canon(Value(parent, link.ParentAttribute));
                var matched = false;
                foreach (var child in key == null ? Enumerable.Empty<Entity>() : candidates[key])
                {
                    var next = new Dictionary<string, Entity>(row) { [link.Alias] = child };
                    if (Matches(link.Filter, next, link.Alias, names))
                    {
                        joined.Add(next);
                        matched = true;
                    }
                }
                if (!matched && link.Outer)
                {
                    joined.Add(new Dictionary<string, Entity>(row) { [link.Alias] = null });
                }
            }
            foreach (var nested in link.Links)
            {
                joined = Join(records, joined, nested, link.Alias, names);
            }
            return joined;
        }

        private static bool Matches(FilterExpression filter, Dictionary<string, Entity> row, string key, Dictionary<string, string> names)
        {
            if (filter == null)
            {
                return true;
            }
            var results = filter.Conditions.Select(c => Matches(c, row, key, names))
                .Concat(filter.Filters.Select(f => Matches(f, row, key, names)));
            return filter.FilterOperator == LogicalOperator.Or ? !results.Any() || results.Any(r => r) : results.All(r => r);
        }

        private static bool Matches(ConditionExpression condition, Dictionary<string, Entity> row, string key, Dictionary<string, string> names)
        {
            if (condition.EntityName != null && !names.TryGetValue(condition.EntityName, out key))
            {
                throw new InvalidOperationException($"The query has no entity or alias named {condition.EntityName}.");
            }
            var record = row.TryGetValue(key, out var found) ? found : null;
            var value = record == null ? null : Value(record, condition.AttributeName);
            var values = condition.Values;
            switch (condition.Operator)
            {
                case ConditionOperator.Null: return value == null;
                case ConditionOperator.NotNull: return value != null;
                case ConditionOperator.Equal: return value != null && Same(value, values[0]);
                case ConditionOperator.NotEqual: return value == null || !Same(value, values[0]);
                case ConditionOperator.In: return value != null && values.Any(v => Same(value, v));
                case ConditionOperator.BeginsWith:
                    return value != null && Text(value).StartsWith(Text(values[0]), StringComparison.OrdinalIgnoreCase);
            }
            // QueryExpression conditions support only these six operators here. Any other operator
            // throws, where the real server would evaluate it.
            throw new NotSupportedException($"Condition operator {condition.Operator} is not supported.");
        }

        private static Entity Output(QueryNode root, Dictionary<string, Entity> row)
        {
            var record = row[string.Empty];
            var entity = new Entity(record.LogicalName, record.Id);
            foreach (var node in new[] { root }.Concat(root.Descendants()))
            {
                var source = row[node.Alias];
                if (source == null)
                {
                    continue;
                }
                var columns = node.AllColumns
                    ? source.Attributes.Keys.Concat(new[] { node.PrimaryId }).Select(a => new KeyValuePair<string, string>(a, null))
                    : node.Columns;
                foreach (var column in columns)
                {
                    var value = CopyValue(Value(source, column.Key));
                    if (value == null)
                    {
                        continue;
                    }
                    if (node == root && column.Value == null)
                    {
                        entity[column.Key] = value;
                    }
                    else
                    {
                        entity[column.Value ?? node.Alias + "." + column.Key] = new AliasedValue(value);
                    }
                }
            }
            entity[root.PrimaryId] = record.Id;
            return entity;
        }

        /// <summary>An attribute's value; the primary id attribute is the record's Id.</summary>
        private static object Value(Entity record, string attribute)
        {
            if (attribute == record.LogicalName + "id")
            {
                return record.Id;
            }
            return record.Attributes.TryGetValue(attribute, out var value) ? value : null;
        }

        /// <summary>
        /// The comparable form of a value: references as their id, option values, booleans and
        /// numbers as decimal, text that reads as a Guid or number as that, other text in lower case.
        /// </summary>
        private static object Canon(object value)
        {
            // Values are compared after conversion, not by the column's type as on the real
            // server. Text compares case-insensitively, and text that parses as a Guid or number
            // compares by value, so "1.0" equals the integer 1 and equals an OptionSetValue of 1.
            switch (value)
            {
                case null: return null;
                case EntityReference r: return r.Id;
                case OptionSetValue o: return (decimal)o.Value;
                case bool b: return b ? 1m : 0m;
                case string s:
                    if (Guid.TryParse(s, out var g))
                    {
                        return g;
                    }
                    if (decimal.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                    {
                        return d;
                    }
                    return s.ToLowerInvariant();
                case IConvertible _: return Convert.ToDecimal(value, CultureInfo.InvariantCulture);
            }
            return value;
        }

        private static bool Same(object left, object right)
        {
            return Equals(Canon(left), Canon(right));
        }

        private static string Text(object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }
    }
}
