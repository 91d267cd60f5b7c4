using System.Globalization;
using Microsoft.Xrm.Sdk;

namespace Microsoft.Dynamics.ProjectService.Plugins
{
    /// <summary>
    /// Values of the older resource request fields kept on resource requirements.
    /// </summary>
    public static class ResourceRequestHelper
    {
        /// <summary>
        /// msdyn_requeststatus holds a request's status code as its option value in invariant text,
        /// e.g. "2" for Closed, so it needs nothing from the organization.
        /// </summary>
        public static string GetStatusCodeString(IOrganizationService service, crm.resourcerequest_statuscode statusCode)
        {
            return ((int)statusCode).ToString(CultureInfo.InvariantCulture);
        }
    }
}
