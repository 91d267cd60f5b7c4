/*
 * Sends all queued organization requests as one ExecuteTransactionRequest, so they commit or roll
 * back together, then empties the queue; queue and service come from the base class.
 */
using Microsoft.Dynamics.ProjectService.Common.Util;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Messages;

namespace PSPackage
{
    public class PVSBatchOrganizationService : BatchOrganizationService
    {
        public PVSBatchOrganizationService(IOrganizationService service) : base(service)
        {
        }

        protected override void ExecuteQueue()
        {
            ExecuteTransactionRequest request = new ExecuteTransactionRequest()
            {
                Requests = new OrganizationRequestCollection()
            };
            request.Requests.AddRange(queue);

            service.Execute(request);
            // Clearing happens only after Execute returns, so a failed transaction leaves the
            // requests queued.
            queue.Clear();
        }
    }
}
