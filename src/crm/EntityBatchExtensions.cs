using System.Collections.Generic;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace crm
{
    /// <summary>
    /// Batching of record updates.
    /// </summary>
    public static class EntityBatchExtensions
    {
        /// <summary>
        /// One ExecuteMultipleRequest per batch of up to size UpdateRequests, in list order, keyed
        /// by batch number from 0; an empty list gives no batches.
        /// </summary>
        public static Dictionary<int, ExecuteMultipleRequest> AsUpdateBatches(this IEnumerable<Entity> entities, int size)
        {
            var batches = new Dictionary<int, ExecuteMultipleRequest>();
            var count = 0;
            foreach (var entity in entities)
            {
                ExecuteMultipleRequest batch;
                if (!batches.TryGetValue(count / size, out batch))
                {
                    batch = new ExecuteMultipleRequest
                    {
                        Requests = new OrganizationRequestCollection(),
                        Settings = new ExecuteMultipleSettings { ContinueOnError = false, ReturnResponses = false }
                    };
                    batches[count / size] = batch;
                }

                batch.Requests.Add(new UpdateRequest { Target = entity });
                count++;
            }

            return batches;
        }
    }
}
