namespace Microsoft.Dynamics.ProjectService.Plugins
{
    /// <summary>
    /// The older per-slice assignment records (msdyn_resourceassignmentdetail): attribute names and
    /// state and status values.
    /// </summary>
    public static class ResourceAssignmentDetail
    {
        public static class Fields
        {
            public const string msdyn_resourceassignmentId = "msdyn_resourceassignmentid";
            public const string msdyn_from = "msdyn_from";
            public const string msdyn_duration = "msdyn_duration";
            public const string StateCode = "statecode";
            public const string StatusCode = "statuscode";
        }

        public enum State
        {
            Inactive = 1
        }

        public enum Status
        {
            Inactive = 2
        }
    }
}
