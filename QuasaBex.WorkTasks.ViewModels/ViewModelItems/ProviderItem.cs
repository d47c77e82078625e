/*
 * Maps a provider record to a name/value pair, using the display name as Name and the instance
 * name as Value, and serializes to JSON.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class ProviderItem
    {
        public ProviderItem(ProviderData providerData)
        {
            if (providerData == null)
            {
                throw new ArgumentNullException("providerData");
            }
            this.Name = providerData.DisplayName;
            this.Value = providerData.InstanceName;
        }

        /// <summary>
        /// Both properties have public setters and can be changed after construction.
        /// </summary>
        public string Name { get; set; }

        public string Value { get; set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
