using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Dynamics.ProjectService.Common.Util;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Dynamics.ProjectService.Common.Repository
{
    /// <summary>
    /// Reads and writes records of one entity through an organization service and hands them back
    /// as T. Results are read in full before they are returned, so a caller may enumerate them
    /// again after changing the records.
    /// </summary>
    public class EntityRepository<T> where T : Entity, new()
    {
        /// <summary>
        /// Records asked for per page when every page is read.
        /// </summary>
        private const int PageSize = 5000;

        /// <summary>
        /// T's logical name, read once from a new instance. It is null for plain Entity, whose
        /// repositories override EntityLogicalName.
        /// </summary>
        private static readonly string defaultEntityLogicalName = new T().LogicalName;

        public EntityRepository(IOrganizationService service)
        {
            Service = service;
        }

        protected IOrganizationService Service { get; private set; }

        public virtual string EntityLogicalName
        {
            get { return defaultEntityLogicalName; }
        }

        /// <summary>
        /// Every page of the query; the query's PageInfo is set here.
        /// </summary>
        public IEnumerable<T> RetrievePagedEntities(QueryExpression query)
        {
            var result = new List<T>();
            query.PageInfo = new PagingInfo { Count = PageSize, PageNumber = 1 };
            EntityCollection page;
            do
            {
                page = Service.RetrieveMultiple(query);
                result.AddRange(page.Entities.Select(AsT));
                query.PageInfo.PageNumber++;
                query.PageInfo.PagingCookie = page.PagingCookie;
            }
            while (page.MoreRecords);
            return result;
        }

        /// <summary>
        /// Every page of a FetchXML query: the page, count and paging-cookie attributes of the
        /// fetch element are set for each page.
        /// </summary>
        public IEnumerable<T> RetrievePagedEntities(string fetchXml)
        {
            var result = new List<T>();
            var fetch = XDocument.Parse(fetchXml);
            var pageNumber = 1;
            EntityCollection page;
            do
            {
                fetch.Root.SetAttributeValue("page", pageNumber++);
                fetch.Root.SetAttributeValue("count", PageSize);
                page = Service.RetrieveMultiple(new FetchExpression(fetch.ToString()));
                result.AddRange(page.Entities.Select(AsT));
                // A null cookie removes the attribute.
                fetch.Root.SetAttributeValue("paging-cookie", page.PagingCookie);
            }
            while (page.MoreRecords);
            return result;
        }

        /// <summary>
        /// The first page of the query only, as the service returns it.
        /// </summary>
        public IEnumerable<T> RetrieveEntities(QueryExpression query)
        {
            return Service.RetrieveMultiple(query).Entities.Select(AsT).ToList();
        }

        /// <summary>
        /// Creates the records one by one in list order and fills each Id, so callers can pair the
        /// list with its sources by index.
        /// </summary>
        public void CreateMultiple(ref List<T> entities)
        {
            foreach (var entity in entities)
            {
                entity.Id = Service.Create(entity);
            }
        }

        /// <summary>
        /// Updates every record. Over a BatchOrganizationService (see RepositoryFactory) the updates
        /// go out in batches, and the last batch is sent before this returns.
        /// </summary>
        public void UpdateMultiple(IEnumerable<T> entities)
        {
            foreach (var entity in entities)
            {
                Service.Update(entity);
            }

            var batchService = Service as BatchOrganizationService;
            if (batchService != null)
            {
                batchService.FlushBatch();
            }
        }

        /// <summary>
        /// The first record the query finds, else newRecord, created here with its Id filled; a
        /// rerun therefore creates nothing.
        /// </summary>
        public T FindOrCreate(QueryExpression query, T newRecord)
        {
            var existing = RetrieveEntities(query).FirstOrDefault();
            if (existing != null)
            {
                return existing;
            }

            newRecord.Id = Service.Create(newRecord);
            return newRecord;
        }

        private static T AsT(Entity entity)
        {
            return entity as T ?? entity.ToEntity<T>();
        }
    }
}
