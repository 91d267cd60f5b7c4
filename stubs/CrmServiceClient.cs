// Stand-in for the organization connector (Microsoft.Xrm.Tooling.Connector): CrmServiceClient is a
// small working organization held in memory and kept in a JSON file (its form is in README.md,
// "The organization file"); its queries are answered by OrganizationQuery.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Encodings.Web;
using System.Text.Json;
using Microsoft.Crm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Tooling.Connector
{
    public enum CrmFieldType
    {
        String
    }

    public class CrmDataTypeWrapper
    {
        public CrmDataTypeWrapper(object value, CrmFieldType type)
        {
            Value = value;
            Type = type;
        }

        public object Value { get; set; }

        public CrmFieldType Type { get; set; }
    }

    /// <summary>
    /// The organization: "Url=&lt;path&gt;" names its JSON file, read at construction (missing = empty)
    /// and rewritten after every change. Execute carries out Update, Retrieve, ExecuteMultiple,
    /// ExecuteTransaction, RetrieveEntity and SetState; any other
    /// request (PublishXml, named actions) is written as one line to standard error and answered
    /// with an empty response.
    /// </summary>
    public class CrmServiceClient : IOrganizationService
    {
        private readonly string path;
        private readonly Dictionary<string, int> objectTypeCodes = new Dictionary<string, int>();
        private List<Entity> records = new List<Entity>();
        private int batchDepth;

        public CrmServiceClient(string connectionString)
        {
            // The real client connects to a server described by the connection string. Here
            // everything after the first four characters is taken as a file path, and no other key
            // is read.
            path = connectionString.Substring("Url=".Length);
            if (File.Exists(path))
            {
                Load();
            }
        }

        public Guid Create(Entity entity)
        {
            var id = entity.Id == Guid.Empty ? Guid.NewGuid() : entity.Id;
            var record = new Entity(entity.LogicalName, id);
            record["statecode"] = new OptionSetValue(0);
            record["statuscode"] = new OptionSetValue(1);
            Merge(record, entity);
            records.Add(record);
            Save();
            return id;
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return OrganizationQuery.Project(Get(entityName, id), columnSet ?? new ColumnSet());
        }

        public void Update(Entity entity)
        {
            Merge(Get(entity.LogicalName, entity.Id), entity);
            Save();
        }

        public void Delete(string entityName, Guid id)
        {
            records.Remove(Get(entityName, id));
            Save();
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            return OrganizationQuery.Run(records, query, null, null);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            var p = request.Parameters;
            switch (request.RequestName)
            {
                case "Update":
                    Update((Entity)p["Target"]);
                    return new OrganizationResponse();
                case "Retrieve":
                    var reference = (EntityReference)p["Target"];
                    return Respond(new RetrieveResponse(), "Entity", Retrieve(reference.LogicalName, reference.Id, (ColumnSet)p["ColumnSet"]));
                case "ExecuteMultiple":
                    return ExecuteMultiple((ExecuteMultipleRequest)request);
                case "ExecuteTransaction":
                    return ExecuteTransaction((ExecuteTransactionRequest)request);
                case "RetrieveEntity":
                    var name = (string)p["LogicalName"];
                    if (!objectTypeCodes.TryGetValue(name, out var code))
                    {
                        throw new InvalidOperationException($"Could not find an entity with name {name}.");
                    }
                    // The returned metadata holds only ObjectTypeCode, taken from the file. The
                    // real service fills in the full entity definition.
                    return Respond(new RetrieveEntityResponse(), "EntityMetadata", new EntityMetadata { ObjectTypeCode = code });
                case "SetState":
                    var moniker = (EntityReference)p["EntityMoniker"];
                    var record = Get(moniker.LogicalName, moniker.Id);
                    record["statecode"] = new OptionSetValue(((OptionSetValue)p["State"]).Value);
                    record["statuscode"] = new OptionSetValue(((OptionSetValue)p["Status"]).Value);
                    Save();
                    return new OrganizationResponse();
                // Create, Delete and any other request not listed above land here. They are only
                // logged and change nothing, unlike the real service, which carries them out.
                default:
                    var line = string.Join(" ", new[] { request.RequestName }.Concat(p.Select(x => $"{x.Key}={x.Value}")));
                    Console.Error.WriteLine(line.Replace("\r", " ").Replace("\n", " "));
                    return request is PublishXmlRequest ? new PublishXmlResponse() : new OrganizationResponse();
            }
        }

        /// <summary>Creates a record from typed field values; returns its new Id.</summary>
        public Guid CreateNewRecord(string entityName, Dictionary<string, CrmDataTypeWrapper> valueArray)
        {
            var entity = new Entity(entityName);
            foreach (var field in valueArray)
            {
                // Every value is stored as invariant-culture text, whatever its CrmFieldType says.
                // The real client converts each value to the type of its field.
                entity[field.Key] = Convert.ToString(field.Value.Value, CultureInfo.InvariantCulture);
            }
            return Create(entity);
        }

        /// <summary>One page (pageCount records, page pageNumber from 1) of a FetchXML query.</summary>
        public EntityCollection GetEntityDataByFetchSearchEC(string fetchXml, int pageCount, int pageNumber, string pageCookie, out string outPageCookie, out bool isMoreRecords)
        {
            // pageCookie is ignored. The result comes from a query that never sets a cookie, so
            // outPageCookie is null, whereas the real client pages with the cookie.
            var result = OrganizationQuery.Run(records, new FetchExpression(fetchXml), pageCount, pageNumber);
            outPageCookie = result.PagingCookie;
            isMoreRecords = result.MoreRecords;
            return result;
        }

        private static OrganizationResponse Respond(OrganizationResponse response, string key, object value)
        {
            response.Results[key] = value;
            return response;
        }

        /// <summary>Runs the requests in order and stops at the first failure, which it reports as a fault.</summary>
        private OrganizationResponse ExecuteMultiple(ExecuteMultipleRequest request)
        {
            var items = new ExecuteMultipleResponseItemCollection();
            batchDepth++;
            try
            {
                // request.Settings is ignored. Processing always stops at the first fault and no
                // response is kept for requests that succeed, whereas the real service honours
                // ContinueOnError and ReturnResponses.
                foreach (var inner in request.Requests)
                {
                    try
                    {
                        Execute(inner);
                    }
                    catch (Exception ex)
                    {
                        // RequestIndex is left at its default, so it does not point at the failed
                        // request as the real service's does.
                        items.Add(new ExecuteMultipleResponseItem { Fault = new OrganizationServiceFault { Message = ex.Message } });
                        break;
                    }
                }
            }
            finally
            {
                batchDepth--;
                Save();
            }
            var result = Respond(new ExecuteMultipleResponse(), "Responses", items);
            result.Results["IsFaulted"] = items.Count > 0;
            return result;
        }

        /// <summary>Runs the requests in order; if one fails, every change is undone and the error rethrown.</summary>
        private OrganizationResponse ExecuteTransaction(ExecuteTransactionRequest request)
        {
            var snapshot = records.Select(Copy).ToList();
            batchDepth++;
            try
            {
                foreach (var inner in request.Requests)
                {
                    Execute(inner);
                }
            }
            catch
            {
                records = snapshot;
                throw;
            }
            finally
            {
                batchDepth--;
                Save();
            }
            // This returns a plain OrganizationResponse rather than an ExecuteTransactionResponse,
            // so no per-request responses come back.
            return new OrganizationResponse();
        }

        private Entity Get(string entityName, Guid id)
        {
            // A missing record raises InvalidOperationException here. The real service reports it
            // as a FaultException carrying an OrganizationServiceFault.
            return records.FirstOrDefault(r => r.Id == id && r.LogicalName == entityName) ?? throw new InvalidOperationException($"{entityName} With Id = {id} Does Not Exist");
        }

        /// <summary>Copies the attributes given onto the stored record; null clears, query results (AliasedValue) and the primary id are skipped.</summary>
        private static void Merge(Entity record, Entity changes)
        {
            foreach (var pair in changes.Attributes)
            {
                if (pair.Key == record.LogicalName + "id" || pair.Value is AliasedValue)
                {
                    continue;
                }
                if (pair.Value == null)
                {
                    record.Attributes.Remove(pair.Key);
                }
                else
                {
                    ToJson(pair.Value);
                    record[pair.Key] = OrganizationQuery.CopyValue(pair.Value);
                }
            }
        }

        private static Entity Copy(Entity record)
        {
            var copy = new Entity(record.LogicalName, record.Id);
            foreach (var pair in record.Attributes)
            {
                copy[pair.Key] = OrganizationQuery.CopyValue(pair.Value);
            }
            return copy;
        }

        private void Load()
        {
            using (var document = JsonDocument.Parse(File.ReadAllText(path)))
            {
                var root = document.RootElement;
                if (root.TryGetProperty("objectTypeCodes", out var codes))
                {
                    foreach (var code in codes.EnumerateObject())
                    {
                        objectTypeCodes[code.Name] = code.Value.GetInt32();
                    }
                }
                if (root.TryGetProperty("records", out var list))
                {
                    foreach (var item in list.EnumerateArray())
                    {
                        var record = new Entity(item.GetProperty("entity").GetString(), Guid.Parse(item.GetProperty("id").GetString()));
                        if (item.TryGetProperty("attributes", out var attributes))
                        {
                            foreach (var attribute in attributes.EnumerateObject())
                            {
                                if (attribute.Value.ValueKind != JsonValueKind.Null)
                                {
                                    record[attribute.Name] = FromJson(attribute.Value);
                                }
                            }
                        }
                        records.Add(record);
                    }
                }
            }
        }

        private static object FromJson(JsonElement value)
        {
            switch (value.ValueKind)
            {
                case JsonValueKind.String:
                    return value.GetString();
                case JsonValueKind.True:
                case JsonValueKind.False:
                    return value.GetBoolean();
                case JsonValueKind.Number:
                    return value.TryGetInt32(out var number) ? number : (object)value.GetDouble();
                case JsonValueKind.Object:
                    var property = value.TryGetProperty("ref", out _) ? "ref" : value.EnumerateObject().First().Name;
                    var inner = value.GetProperty(property);
                    switch (property)
                    {
                        case "ref": return new EntityReference(inner.GetString(), Guid.Parse(value.GetProperty("id").GetString()));
                        case "option": return new OptionSetValue(inner.GetInt32());
                        case "money": return new Money(inner.GetDecimal());
                        case "decimal": return inner.GetDecimal();
                        case "double": return inner.GetDouble();
                        case "date": return DateTime.Parse(inner.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                        case "guid": return Guid.Parse(inner.GetString());
                    }
                    break;
            }
            throw new InvalidDataException($"Unknown value in the organization file: {value.GetRawText()}");
        }

        /// <summary>The JSON form of a stored value; throws for a type the file cannot hold.</summary>
        private static object ToJson(object value)
        {
            switch (value)
            {
                case string _:
                case int _:
                case bool _:
                    return value;
                case EntityReference r: return new Dictionary<string, object> { ["ref"] = r.LogicalName, ["id"] = r.Id };
                case OptionSetValue o: return Typed("option", o.Value);
                case Money m: return Typed("money", m.Value);
                case decimal _: return Typed("decimal", value);
                case double _: return Typed("double", value);
                case Guid _: return Typed("guid", value);
                case DateTime t:
                    var utc = t.Kind == DateTimeKind.Local ? t.ToUniversalTime() : t;
                    return Typed("date", utc.ToString("yyyy-MM-ddTHH:mm:ss.FFFFFFFZ", CultureInfo.InvariantCulture));
            }
            throw new NotSupportedException($"The organization cannot store a value of type {value.GetType().Name}.");
        }

        private static Dictionary<string, object> Typed(string type, object value)
        {
            return new Dictionary<string, object> { [type] = value };
        }

        private void Save()
        {
            if (batchDepth > 0)
            {
                return;
            }
            var options = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            var lines = records.Select(r => "    " + JsonSerializer.Serialize(new Dictionary<string, object>
            {
                ["entity"] = r.LogicalName,
                ["id"] = r.Id,
                ["attributes"] = r.Attributes.ToDictionary(a => a.Key, a => ToJson(a.Value))
            }, options));
            var text = "{\n  \"objectTypeCodes\": " + JsonSerializer.Serialize(objectTypeCodes, options)
                + ",\n  \"records\": [\n" + string.Join(",\n", lines) + "\n  ]\n}\n";
            File.WriteAllText(path, text);
        }
    }
}
