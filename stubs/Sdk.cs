// Stand-in for the organization SDK's data types, messages, metadata and query context
// (Microsoft.Xrm.Sdk and its namespaces, Microsoft.Crm.Sdk.Messages): only what PSPackage calls.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Sdk
{
    public class DataCollection<T> : Collection<T>
    {
        public void AddRange(IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                Add(item);
            }
        }
    }

    /// <summary>Attribute name to value; the indexer throws KeyNotFoundException when absent.</summary>
    public class AttributeCollection : Dictionary<string, object>
    {
    }

    public class ParameterCollection : Dictionary<string, object>
    {
        public bool Contains(string key)
        {
            return ContainsKey(key);
        }
    }

    public class Entity
    {
        public Entity()
        {
            Attributes = new AttributeCollection();
        }

        public Entity(string entityName) : this()
        {
            LogicalName = entityName;
        }

        public Entity(string entityName, Guid id) : this(entityName)
        {
            Id = id;
        }

        public Guid Id { get; set; }

        public string LogicalName { get; set; }

        public AttributeCollection Attributes { get; set; }

        public object this[string attributeName]
        {
            get { return Attributes[attributeName]; }
            set { Attributes[attributeName] = value; }
        }

        public bool Contains(string attributeName)
        {
            return Attributes.ContainsKey(attributeName);
        }

        /// <summary>The value cast to T, or default(T) when absent or null.</summary>
        public T GetAttributeValue<T>(string attributeLogicalName)
        {
            object value;
            if (Attributes.TryGetValue(attributeLogicalName, out value) && value != null)
            {
                return (T)value;
            }
            return default(T);
        }

        public void SetAttributeValue(string attributeLogicalName, object value)
        {
            Attributes[attributeLogicalName] = value;
        }

        public T ToEntity<T>() where T : Entity, new()
        {
            var result = new T();
            result.LogicalName = LogicalName;
            foreach (var pair in Attributes)
            {
                result.Attributes[pair.Key] = pair.Value;
            }
            result.Id = Id;
            return result;
        }

        public EntityReference ToEntityReference()
        {
            return new EntityReference(LogicalName, Id);
        }
    }

    public class EntityReference
    {
        public EntityReference()
        {
        }

        public EntityReference(string logicalName, Guid id)
        {
            LogicalName = logicalName;
            Id = id;
        }

        public Guid Id { get; set; }

        public string LogicalName { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as EntityReference;
            return other != null && other.Id == Id && other.LogicalName == LogicalName;
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(LogicalName, Id);
        }
    }

    public class EntityCollection
    {
        public EntityCollection()
        {
            Entities = new DataCollection<Entity>();
        }

        public DataCollection<Entity> Entities { get; private set; }

        public bool MoreRecords { get; set; }

        public string PagingCookie { get; set; }
    }

    public class OptionSetValue
    {
        public OptionSetValue(int value)
        {
            Value = value;
        }

        public int Value { get; set; }
    }

    public class Money
    {
        public Money(decimal value)
        {
            Value = value;
        }

        public decimal Value { get; set; }
    }

    public class AliasedValue
    {
        /// <summary>
        /// Only the value is taken in this stub. The SDK's AliasedValue is built from the entity
        /// logical name, the attribute logical name and the value, and exposes all three.
        /// </summary>
        public AliasedValue(object value)
        {
            Value = value;
        }

        public object Value { get; private set; }
    }

    public class OrganizationRequest
    {
        public OrganizationRequest()
        {
            Parameters = new ParameterCollection();
        }

        public OrganizationRequest(string requestName) : this()
        {
            RequestName = requestName;
        }

        public string RequestName { get; set; }

        public ParameterCollection Parameters { get; set; }

        public object this[string parameterName]
        {
            get { return Parameters[parameterName]; }
            set { Parameters[parameterName] = value; }
        }

        internal T Get<T>(string name)
        {
            object value;
            return Parameters.TryGetValue(name, out value) ? (T)value : default(T);
        }
    }

    public class OrganizationResponse
    {
        public OrganizationResponse()
        {
            Results = new ParameterCollection();
        }

        public ParameterCollection Results { get; set; }

        internal T Get<T>(string name)
        {
            object value;
            return Results.TryGetValue(name, out value) ? (T)value : default(T);
        }
    }

    public class OrganizationRequestCollection : DataCollection<OrganizationRequest>
    {
    }

    public class ExecuteMultipleSettings
    {
        public bool ContinueOnError { get; set; }

        public bool ReturnResponses { get; set; }
    }

    public class OrganizationServiceFault
    {
        public string Message { get; set; }
    }

    /// <summary>
    /// Only the fault is kept in this stub. The SDK's items also carry RequestIndex and Response,
    /// so nothing here tells which request in the batch an item answers.
    /// </summary>
    public class ExecuteMultipleResponseItem
    {
        public OrganizationServiceFault Fault { get; set; }
    }

    public class ExecuteMultipleResponseItemCollection : DataCollection<ExecuteMultipleResponseItem>
    {
    }

    public interface IOrganizationService
    {
        Guid Create(Entity entity);

        Entity Retrieve(string entityName, Guid id, ColumnSet columnSet);

        void Update(Entity entity);

        void Delete(string entityName, Guid id);

        OrganizationResponse Execute(OrganizationRequest request);

        EntityCollection RetrieveMultiple(QueryBase query);
    }
}

namespace Microsoft.Xrm.Sdk.Metadata
{
    public class EntityMetadata
    {
        public int? ObjectTypeCode { get; set; }
    }
}

namespace Microsoft.Xrm.Sdk.Messages
{
    public class UpdateRequest : OrganizationRequest
    {
        public UpdateRequest() : base("Update")
        {
        }

        public Entity Target { get => Get<Entity>("Target"); set => this["Target"] = value; }
    }

    public class RetrieveRequest : OrganizationRequest
    {
        public RetrieveRequest() : base("Retrieve")
        {
        }

        public EntityReference Target { get => Get<EntityReference>("Target"); set => this["Target"] = value; }

        public ColumnSet ColumnSet { get => Get<ColumnSet>("ColumnSet"); set => this["ColumnSet"] = value; }
    }

    public class RetrieveResponse : OrganizationResponse
    {
        public Entity Entity => Get<Entity>("Entity");
    }

    public class ExecuteMultipleRequest : OrganizationRequest
    {
        public ExecuteMultipleRequest() : base("ExecuteMultiple")
        {
        }

        public OrganizationRequestCollection Requests { get => Get<OrganizationRequestCollection>("Requests"); set => this["Requests"] = value; }

        public ExecuteMultipleSettings Settings { get => Get<ExecuteMultipleSettings>("Settings"); set => this["Settings"] = value; }
    }

    public class ExecuteMultipleResponse : OrganizationResponse
    {
        public ExecuteMultipleResponseItemCollection Responses => Get<ExecuteMultipleResponseItemCollection>("Responses");

        public bool IsFaulted => Get<bool>("IsFaulted");
    }

    public class ExecuteTransactionRequest : OrganizationRequest
    {
        public ExecuteTransactionRequest() : base("ExecuteTransaction")
        {
        }

        public OrganizationRequestCollection Requests { get => Get<OrganizationRequestCollection>("Requests"); set => this["Requests"] = value; }
    }

    public class RetrieveEntityRequest : OrganizationRequest
    {
        public RetrieveEntityRequest() : base("RetrieveEntity")
        {
        }

        public string LogicalName { get => Get<string>("LogicalName"); set => this["LogicalName"] = value; }
    }

    public class RetrieveEntityResponse : OrganizationResponse
    {
        public EntityMetadata EntityMetadata => Get<EntityMetadata>("EntityMetadata");
    }
}

namespace Microsoft.Crm.Sdk.Messages
{
    public class SetStateRequest : OrganizationRequest
    {
        public SetStateRequest() : base("SetState")
        {
        }

        public EntityReference EntityMoniker { get => Get<EntityReference>("EntityMoniker"); set => this["EntityMoniker"] = value; }

        public OptionSetValue State { get => Get<OptionSetValue>("State"); set => this["State"] = value; }

        public OptionSetValue Status { get => Get<OptionSetValue>("Status"); set => this["Status"] = value; }
    }

    public class PublishXmlRequest : OrganizationRequest
    {
        public PublishXmlRequest() : base("PublishXml")
        {
        }

        public string ParameterXml { get => Get<string>("ParameterXml"); set => this["ParameterXml"] = value; }
    }

    public class PublishXmlResponse : OrganizationResponse
    {
    }
}

namespace Microsoft.Xrm.Sdk.Client
{
    public class OrganizationServiceContext
    {
        private readonly IOrganizationService service;

        public OrganizationServiceContext(IOrganizationService service)
        {
            this.service = service;
        }

        /// <summary>Every record of the entity, all columns, to be queried in memory.</summary>
        public IQueryable<Entity> CreateQuery(string entityLogicalName)
        {
            var query = new QueryExpression(entityLogicalName) { ColumnSet = new ColumnSet(true) };
            // The records are fetched at once, with one RetrieveMultiple on the default PageInfo
            // and no paging loop. A record created after CreateQuery returns is therefore missing
            // when the query is later enumerated. The SDK's context instead turns the LINQ
            // expression into a server query that runs and pages only on enumeration.
            return service.RetrieveMultiple(query).Entities.AsQueryable();
        }
    }
}
