/*
 * Category codes for filtering work items; values 1 to 3 equal WorkItemInfo's ActivityType codes.
 */
namespace QuasaBex.WorkTasks.ViewModels.ViewModels
{
    public enum WorkItemCategoryType : int
    {
        AllItems = 0,
        Approval = 1,
        InvokeForm = 2,
        Information = 3,
        Flagged = 4,
    }
}
