namespace crm
{
    /// <summary>
    /// A task activity. Only the aliases that keep Task from naming System.Threading.Tasks.Task
    /// refer to it.
    /// </summary>
    public class Task
    {
    }
}
