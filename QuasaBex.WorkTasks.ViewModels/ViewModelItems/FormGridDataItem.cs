/*
 * Copies the name and data of a form grid record into properties that only this assembly can set,
 * and renders the item as JSON. A null record throws ArgumentNullException.
 */
using System;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormGridDataItem
    {
        public FormGridDataItem(FormGridData formGridData)
        {
            if (formGridData == null)
            {
                throw new ArgumentNullException("formGridData");
            }

            this.Name = formGridData.Name;
            this.Data = formGridData.Data;
        }
        
        public string Name { get; internal set; }
        
        public string Data { get; internal set; }
        
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
