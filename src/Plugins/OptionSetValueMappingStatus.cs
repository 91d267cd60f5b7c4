namespace Microsoft.Dynamics.ProjectService.Plugins
{
    /// <summary>
    /// Values of a booking status's status option (bookingstatus.status).
    /// </summary>
    public enum OptionSetValueMappingStatus
    {
        open = 1,
        committed = 2,
        canceled = 3
    }
}
