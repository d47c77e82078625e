/*
 * Declares one generic operation that reduces a list to a sample of its elements.
 */
using System.Collections.Generic;

namespace QuasaBex.WorkTasks.ViewModels.LookupHelper
{
    public interface ISamplingStrategy
    {
        IList<T> Sample<T>(IList<T> fullArray);
    }
}
