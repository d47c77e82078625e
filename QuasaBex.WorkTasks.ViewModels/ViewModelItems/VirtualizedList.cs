/*
 * Holds one page of items for a virtualized list in one of two modes fixed at construction. In
 * non-paginated mode the caller passes the whole array to SetAllItems, and LoadItemsAscending
 * copies a page of it into the current set. In paginated mode the list raises OnLoadItemsRequest,
 * and the handler supplies the page through SetCurrentItems. Both paths store the page and then
 * raise OnCurrentSetLoaded.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    [DebuggerNonUserCode]
    public class VirtualizedList
    {
        /// <summary>
        /// Used whenever pageSize is 0, including before PageSize is ever set.
        /// </summary>
        private const int DefaultPageSize = 70;
        private bool isPaginated;
        /// <summary>
        /// The whole item array in non-paginated mode; it stays null in paginated mode.
        /// </summary>
        private Array allStringItemsArray;
        /// <summary>
        /// The page currently loaded, exposed through StringItemsArray and CurrentSet.
        /// </summary>
        private Array stringItemsArray;
        private int pageSize;
        /// <summary>
        /// Reported as the total in paginated mode, and in non-paginated mode until SetAllItems
        /// supplies an array.
        /// </summary>
        private int totalNumberOfItems;

        /// <summary>
        /// Every constructor chains into the three-argument one. This one starts with no items, a
        /// total of zero and pagination off.
        /// </summary>
        public VirtualizedList()
            : this(null, 0, false)
        {
        }

        public VirtualizedList(bool paginated)
            : this(null, 0, paginated)
        {
        }
        
        /// <summary>
        /// Pagination stays off, so totalItems is reported only until SetAllItems is called.
        /// </summary>
        public VirtualizedList(int totalItems)
            : this(null, totalItems)
        {
        }

        public VirtualizedList(Array initialElements, int totalItems)
            : this(initialElements, totalItems, false)
        {
        }

        /// <summary>
        /// The initial elements become the current set directly, without raising
        /// OnCurrentSetLoaded, and IsReset starts true.
        /// </summary>
        public VirtualizedList(Array initialElements, int totalItems, bool paginated)
        {
            this.stringItemsArray = initialElements;
            this.totalNumberOfItems = totalItems;
            this.isPaginated = paginated;
            this.IsReset = true;
        }

        /// <summary>
        /// Raised in paginated mode to ask for a page. The handler can answer through
        /// SetCurrentItems, which accepts only paginated lists.
        /// </summary>
        public event EventHandler<VirtualizedListLoadItemsEventArgs> OnLoadItemsRequest;

        public event EventHandler<EventArgs> OnCurrentSetLoaded;

        /// <summary>
        /// A stored 0 reads back as 70. A value of -1 removes the page limit in
        /// LoadItemsAscending's non-paginated copy, and in paginated mode it is passed on as the
        /// requested Count.
        /// </summary>
        public int PageSize
        {
            get
            {
                if (this.pageSize == 0)
                {
                    return VirtualizedList.DefaultPageSize;
                }
                else
                {
                    return this.pageSize;
                }
            }

            set
            {
                this.pageSize = value;
            }
        }

        public Array StringItemsArray
        {
            get
            {
                return this.stringItemsArray;
            }
        }

        /// <summary>
        /// Never null: with no page loaded this returns a new empty object array, while
        /// StringItemsArray returns null.
        /// </summary>
        public Array CurrentSet
        {
            get
            {
                return this.stringItemsArray ?? new object[0];
            }
        }

        /// <summary>
        /// Paginated mode returns the stored total. Non-paginated mode returns the full array's
        /// length once one is set, so the setter has no visible effect there until ResetList clears
        /// the array.
        /// </summary>
        public int TotalNumberOfItems
        {
            get
            {
                if (this.isPaginated)
                {
                    return this.totalNumberOfItems;
                }
                else
                {
                    if (this.allStringItemsArray == null)
                    {
                        return this.totalNumberOfItems;
                    }

                    return this.allStringItemsArray.Length;
                }
            }

            set
            {
                this.totalNumberOfItems = value;
            }
        }

        /// <summary>
        /// Set true by the constructor and by ResetList; nothing in this class sets it false.
        /// </summary>
        public bool IsReset { get; set; }

        /// <summary>
        /// Only for non-paginated lists. It stores the full array and loads the first page at once;
        /// for example, 150 items with the default page size give a current set of items 0 to 69.
        /// Wait(-1) has no timeout, and the task here is already complete.
        /// </summary>
        public void SetAllItems(Array arrayOfStrings)
        {
            if (this.isPaginated)
            {
                throw new InvalidOperationException("Cannot set all the items for a paginated list");
            }

            this.allStringItemsArray = arrayOfStrings;
            this.LoadItemsAscending(0).Wait(-1);
        }

        /// <summary>
        /// Only for paginated lists; a non-paginated list throws InvalidOperationException.
        /// </summary>
        public void SetCurrentItems(Array arrayOfStrings)
        {
            if (!this.isPaginated)
            {
                throw new InvalidOperationException("Cannot set all the items for a paginated list");
            }

            this.SetCurrentItemsInternal(arrayOfStrings);
        }

        /// <summary>
        /// In non-paginated mode, copies up to PageSize items from fromIndex into a new current
        /// set. For example, 150 items, page size 70 and fromIndex 140 give items 140 to 149. A
        /// fromIndex at or past the end gives an empty set and still raises OnCurrentSetLoaded.
        /// With no full array, nothing happens. In paginated mode, only the request event is
        /// raised.
        /// </summary>
        public virtual Task LoadItemsAscending(int fromIndex)
        {
            if (!this.isPaginated)
            {
                if (this.allStringItemsArray != null)
                {
                    List<object> list = new List<object>();
                    // The loop stops at the page size, unless it is -1, or at the end of the
                    // array. A negative fromIndex makes GetValue throw IndexOutOfRangeException.
                    for (int i = 0; (this.PageSize == -1 || i < this.PageSize) && this.allStringItemsArray.Length > fromIndex + i; i++)
                    {
                        list.Add(this.allStringItemsArray.GetValue(fromIndex + i));
                    }

                    this.SetCurrentItemsInternal(list.ToArray());
                }
            }
            else if (this.OnLoadItemsRequest != null)
            {
                this.OnLoadItemsRequest(this, new VirtualizedListLoadItemsEventArgs(true, fromIndex, this.PageSize));
            }

            // All work is synchronous, and the returned task is already complete. Because the
            // method is virtual, derived classes can return real asynchronous work.
            return Task.Delay(0);
        }

        /// <summary>
        /// In either mode, only raises OnLoadItemsRequest with ascending false. No local copy path
        /// exists, so a non-paginated list with no subscriber ignores the call.
        /// </summary>
        public virtual Task LoadItemsDescending(int fromIndex)
        {
            if (this.OnLoadItemsRequest != null)
            {
                this.OnLoadItemsRequest(this, new VirtualizedListLoadItemsEventArgs(false, fromIndex, this.PageSize));
            }

            return Task.Delay(0);
        }

        /// <summary>
        /// Indexes are relative to the loaded page, not to the full array: after
        /// LoadItemsAscending(140), index 0 returns item 140. A missing page or an out-of-range
        /// index gives null.
        /// </summary>
        public object GetItemAt(int index)
        {
            if (this.stringItemsArray == null || index < 0 || this.stringItemsArray.Length <= index)
            {
                return null;
            }

            return this.stringItemsArray.GetValue(index);
        }

        /// <summary>
        /// Clears both arrays and marks the list as reset. Page size and the stored total are kept,
        /// and no event is raised.
        /// </summary>
        public void ResetList()
        {
            this.IsReset = true;
            this.allStringItemsArray = null;
            this.stringItemsArray = null;
        }

        /// <summary>
        /// Paginated mode searches only the loaded page, and non-paginated mode searches the full
        /// array. Cast&lt;T&gt; throws InvalidCastException for an element that is not a T. With
        /// nothing loaded the result is default(T).
        /// </summary>
        public T GetFirstOrDefault<T>(Func<T, bool> predicate)
        {
            if (this.isPaginated)
            {
                if (this.StringItemsArray != null)
                {
                    return this.StringItemsArray.Cast<T>().FirstOrDefault(predicate);
                }
            }
            else
            {
                if (this.allStringItemsArray != null)
                {
                    return this.allStringItemsArray.Cast<T>().FirstOrDefault(predicate);
                }
            }

            return default(T);
        }

        /// <summary>
        /// Both load paths end here. The page is stored before OnCurrentSetLoaded is raised, so
        /// handlers read the new set.
        /// </summary>
        private void SetCurrentItemsInternal(Array currentItems)
        {
            this.stringItemsArray = currentItems;
            if (this.OnCurrentSetLoaded != null)
            {
                this.OnCurrentSetLoaded(this, System.EventArgs.Empty);
            }
        }
    }
}
