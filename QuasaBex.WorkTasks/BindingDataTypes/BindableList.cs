using System;
using System.Collections;
using System.Diagnostics;
using Android.Webkit;
using Java.Interop;
using QuasaBex.WorkTasks.Framework;
using QuasaBex.WorkTasks.ViewModels.ViewModelItems;

namespace QuasaBex.WorkTasks.BindingDataTypes
{
    /// <summary>
    /// Represents a list of objects that can be bound to the UI controls
    /// </summary>
    [DebuggerNonUserCode]
    public class BindableList : Java.Lang.Object
    {
        /// <summary>
        /// The list of runtime bindings
        /// </summary>
        Array items;
        /// <summary>
        /// At most one source is normally used. items holds the Array or virtualized set, and
        /// itemsEnumerable holds the IList used for object proxies.
        /// </summary>
        IList itemsEnumerable;
        VirtualizedList virtualizedList;

        /// <summary>
        /// Initializes a new instance of the <see cref="BindableList"/> class.
        /// </summary>
        /// <param name="items">The items.</param>
        public BindableList(Array items)
        {
            this.items = items;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BindableList" /> class.
        /// </summary>
        /// <param name="enumerable">The enumerable.</param>
        public BindableList(IList enumerable)
        {
            this.itemsEnumerable = enumerable;
        }

        /// <summary>
        /// Initializes a new instance of the BindableList class
        /// </summary>
        /// <param name="list">VirtualizedList instance used to initialize BindableList</param>
        public BindableList(VirtualizedList list)
        {
            this.virtualizedList = list;
            if (list != null)
            {
                this.items = this.virtualizedList.CurrentSet;
                // The handler keeps items in step with each page the virtualized list loads. It is
                // never removed, so the list holds a reference to this instance.
                list.OnCurrentSetLoaded += (sender, args) =>
                {
                    this.items = this.virtualizedList.CurrentSet;
                };
            }
        }

        /// <summary>
        /// Gets a value indicating whether this instance is object array.
        /// </summary>
        /// <value>
        /// <c>true</c> if this instance is object array; otherwise, <c>false</c>.
        /// </value>
        [BindableMemberAttribute]
        public bool IsObjectArray
        {
            [Export]
            [JavascriptInterface]
            get
            {
                // True only for the IList constructor; web code uses this to choose
                // GetItemAsObject over GetItemAsString.
                return this.itemsEnumerable != null;
            }
        }

        /// <summary>
        /// Gets the total items.
        /// </summary>
        /// <value>
        /// The total items.
        /// </value>
        [BindableMemberAttribute]
        public int TotalItems
        {
            [Export("totalItems")]
            [JavascriptInterface]
            get
            {
                // For a virtualized list this is the full data-source total, while Count is only
                // the size of the page in memory.
                if (this.virtualizedList != null)
                {
                    return this.virtualizedList.TotalNumberOfItems;
                }

                return this.Count;
            }
        }

        /// <summary>
        /// Gets the count.
        /// </summary>
        /// <value>
        /// The count.
        /// </value>
        [BindableMemberAttribute]
        public int Count
        {
            [Export("getCount")]
            [JavascriptInterface]
            get
            {
                // items takes precedence over itemsEnumerable; with neither set the count is 0.
                if (this.items == null)
                {
                    return this.itemsEnumerable == null ? 0 : this.itemsEnumerable.Count;
                }

                return this.items.Length;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the current set has been reset
        /// </summary>
        public bool HasVirtualizedListReset
        {
            [Export("hasVirtualizedListReset")]
            [JavascriptInterface]
            get
            {
                // A non-virtualized list always reports a reset, so the web code reloads it in
                // full.
                return this.virtualizedList == null || this.virtualizedList.IsReset;
            }
        }

        /// <summary>
        /// Gets the at index.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The item at the given index</returns>
        [Export("getItemAsString")]
        [JavascriptInterface]
        public string GetItemAsString(int index)
        {
            // Out-of-range or null entries give an empty string instead of an error; negative
            // indexes are not checked and throw.
            if (this.items == null || index >= this.items.Length || this.items.GetValue(index) == null)
            {
                return string.Empty;
            }

            return this.items.GetValue(index).ToString();
        }

        /// <summary>
        /// Gets the at index as binding proxy.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <returns>The binding proxy of the object at the current index.</returns>
        [Export("getItemAsObject")]
        [JavascriptInterface]
        public BindingProxy GetItemAsObject(int index)
        {
            // Returns null, not an empty proxy, so the web code must check for it.
            if (this.itemsEnumerable == null || index >= this.itemsEnumerable.Count || this.itemsEnumerable[index] == null)
            {
                return null;
            }

            return new BindingProxy(this.itemsEnumerable[index]);
        }

        /// <summary>
        /// Perform HasVirtualizedListReset false operations from the UI
        /// </summary>
        [Export("clientVirtualizedListReset")]
        [JavascriptInterface]
        public void ClientVirtualizedListReset()
        {
            if (this.virtualizedList != null)
            {
                this.virtualizedList.IsReset = false;
            }
        }

        /// <summary>
        /// Indicates if the items are from a list of editable items
        /// </summary>
        /// <returns>True if the items are of IBindableListItem, false otherwise.</returns>
        [Export("areItemsEditable")]
        [JavascriptInterface]
        public bool AreItemsEditable()
        {
            // Only the first element is checked, so a mixed array is judged by item 0; an empty
            // array is not editable.
            return this.items != null && this.items.Length > 0 && this.items.GetValue(0) is IBindableListItem;
        }

        /// <summary>
        /// Sets the value of the given bindable list item property from UI
        /// </summary>
        /// <param name="index">Index of the item whose value is to be set</param>
        /// <param name="propertyName">Property to which value is to be set</param>
        /// <param name="value">Value to be set</param>
        /// <returns>True if the property value is successfully set, false otherwise.</returns>
        [Export("setItemValueAtIndex")]
        [JavascriptInterface]
        public bool SetItemValueAtIndex(int index, string propertyName, string value)
        {
            // Unlike the getters, this does not check for null or range, so it throws when items
            // is unset or the index is out of range.
            IBindableListItem bindableListItem = this.items.GetValue(index) as IBindableListItem;
            return bindableListItem != null && bindableListItem.SetItemPropertyValue(propertyName, value);
        }

        /// <summary>
        /// Gets the lazy loaded item value.
        /// </summary>
        /// <param name="index">The index.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>The value of lazy loaded item property, as a string.</returns>
        [Export("getLazyLoadedItemValue")]
        [JavascriptInterface]
        public string GetLazyLoadedItemValue(int index, string propertyName)
        {
            IBindableListItem item = this.items.GetValue(index) as IBindableListItem;
            if (item != null)
            {
                return item.GetLazyItemPropertyValue(propertyName);
            }

            return string.Empty;
        }

        /// <summary>
        /// Set the page size to be used for virtualization from UI
        /// </summary>
        /// <param name="pageSize">The new page size</param>
        [Export("setPageSize")]
        [JavascriptInterface]
        public void SetPageSize(int pageSize)
        {
            if (this.virtualizedList == null)
            {
                throw new InvalidOperationException("Calling load more on a non virtualized list");
            }

            this.virtualizedList.PageSize = pageSize;
        }

        /// <summary>
        /// Loads Items from data access layer in ascending order from the ViewModel.
        /// </summary>
        /// <param name="fromIndex">Data access layer index, from where the load more should be triggered.</param>
        [Export("loadItemsAscending")]
        [JavascriptInterface]
        public async void LoadItemsAscending(int fromIndex)
        {
            // async void: the exception is raised before the first await and reaches the
            // synchronization context instead of the caller.
            if (this.virtualizedList == null)
            {
                throw new InvalidOperationException("Calling load more on a non virtualized list");
            }

            await this.virtualizedList.LoadItemsAscending(fromIndex);
            // items is replaced only after the load finishes, so reads made during the load still
            // see the old set.
            this.items = this.virtualizedList.CurrentSet;
        }

        /// <summary>
        /// Loads Items from data access layer in descending order from the ViewModel.
        /// </summary>
        /// <param name="fromIndex">Data access layer index, from where the load more should be triggered.</param>
        [Export("loadItemsDescending")]
        [JavascriptInterface]
        public async void LoadItemsDescending(int fromIndex)
        {
            if (this.virtualizedList == null)
            {
                throw new InvalidOperationException("Calling load more on a non virtualized list");
            }

            await this.virtualizedList.LoadItemsDescending(fromIndex);
            this.items = this.virtualizedList.CurrentSet;
        }
    }
}
