/*
 * Holds a named lookup data set with the names of its display and value columns, copied from a
 * lookup record, and serializes to JSON.
 */
using System;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormLookupDataItem
    {
        public FormLookupDataItem(FormLookupData formLookupData)
        {
            if (formLookupData == null)
            {
                throw new ArgumentNullException("formLookupData");
            }

            this.Name = formLookupData.Name;
            this.Data = formLookupData.Data;
            this.DisplayColumn = formLookupData.DisplayColumn;
            this.ValueColumn = formLookupData.ValueColumn;
        }

        public string Name { get; internal set; }

        /// <summary>
        /// Data is kept unchanged as a string. The columns named by DisplayColumn and ValueColumn
        /// are not checked against it here.
        /// </summary>
        public string Data { get; internal set; }

        public string DisplayColumn { get; internal set; }

        public string ValueColumn { get; internal set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
