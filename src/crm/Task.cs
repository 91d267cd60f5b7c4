using Microsoft.Xrm.Sdk;

namespace crm
{
    /// <summary>
    /// A task activity. Early-bound task record.
    /// </summary>
    public class Task : Entity
    {
        public const string EntityLogicalName = "task";

        public Task() : base(EntityLogicalName)
        {
        }
    }
}
