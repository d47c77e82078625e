/*
 * Lets a list item set a property by name from a string, returning a bool, and read a property's
 * value by name.
 */
namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public interface IBindableListItem
    {
        bool SetItemPropertyValue(string propertyName, string value);

        string GetLazyItemPropertyValue(string propertyName);
    }
}
