/*
 * Two resource kinds with implicit values: JavaScript is 0 and StyleSheet is 1.
 */
namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    public enum ResourceType
    {
        JavaScript,
        StyleSheet
    }
}
