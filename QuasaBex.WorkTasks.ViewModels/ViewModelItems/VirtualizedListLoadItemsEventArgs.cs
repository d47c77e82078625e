/*
 * Carries a page request from VirtualizedList: the direction, the starting index and how many
 * items to load, all fixed at construction.
 */
using System;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    [DebuggerNonUserCode]
    public class VirtualizedListLoadItemsEventArgs : EventArgs
    {
        public VirtualizedListLoadItemsEventArgs(bool ascending, int indexFrom, int count)
        {
            this.Ascending = ascending;
            this.FromIndex = indexFrom;
            this.Count = count;
        }

        public bool Ascending { get; private set; }

        public int FromIndex { get; private set; }

        /// <summary>
        /// Count comes from the list's PageSize, which can be -1.
        /// </summary>
        public int Count { get; private set; }
    }
}
