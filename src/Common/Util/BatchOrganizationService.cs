using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Dynamics.ProjectService.Common.Util
{
    /// <summary>
    /// An organization service that queues updates and sends them in batches over another service.
    /// Everything else (creates, reads, deletes, other requests) goes straight through, so queued
    /// updates are not seen by reads until they are sent.
    /// </summary>
    public class BatchOrganizationService : IOrganizationService
    {
        /// <summary>
        /// Updates per batch; the server takes at most 1000 requests in one.
        /// </summary>
        public const int BatchSize = 200;

        protected IOrganizationService service;

        protected List<OrganizationRequest> queue = new List<OrganizationRequest>();

        public BatchOrganizationService(IOrganizationService service)
        {
            this.service = service;
        }

        /// <summary>
        /// Queues the update; a full queue is sent at once.
        /// </summary>
        public void Update(Entity entity)
        {
            queue.Add(new UpdateRequest { Target = entity });
            if (queue.Count >= BatchSize)
            {
                ExecuteQueue();
            }
        }

        /// <summary>
        /// Sends whatever is queued.
        /// </summary>
        public void FlushBatch()
        {
            if (queue.Count > 0)
            {
                ExecuteQueue();
            }
        }

        /// <summary>
        /// Sends the queue as one ExecuteMultipleRequest that stops at the first failure, clears
        /// the queue, and throws that failure's message.
        /// </summary>
        protected virtual void ExecuteQueue()
        {
            var request = new ExecuteMultipleRequest
            {
                Requests = new OrganizationRequestCollection(),
                Settings = new ExecuteMultipleSettings { ContinueOnError = false, ReturnResponses = false }
            };
            request.Requests.AddRange(queue);

            var response = (ExecuteMultipleResponse)service.Execute(request);
            queue.Clear();
            if (response.IsFaulted)
            {
                throw new InvalidOperationException(response.Responses.First(item => item.Fault != null).Fault.Message);
            }
        }

        public Guid Create(Entity entity)
        {
            return service.Create(entity);
        }

        public Entity Retrieve(string entityName, Guid id, ColumnSet columnSet)
        {
            return service.Retrieve(entityName, id, columnSet);
        }

        public void Delete(string entityName, Guid id)
        {
            service.Delete(entityName, id);
        }

        public OrganizationResponse Execute(OrganizationRequest request)
        {
            return service.Execute(request);
        }

        public EntityCollection RetrieveMultiple(QueryBase query)
        {
            return service.RetrieveMultiple(query);
        }
    }
}
