using System.ComponentModel;

namespace QuasaBex.WorkTasks.Framework.Interfaces
{
    /// <summary>
    /// Has the same methods as INotifyPropertyChanged but is compatiable with all UI factories.  Should be preffered over INotifyPropertyChanged
    /// </summary>
    public interface INotifyPropertyChange
    {
        /// <summary>
        /// Occurs when [property changed event].
        /// </summary>
        event PropertyChangedEventHandler PropertyChangedEvent;
    }
}
