/*
 * Wraps a custom form file, keeping its name and passing its data through EncodeToBase64, and
 * renders the item as JSON.
 */
using System;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Extensions;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormsCustomFileItem
    {
        public FormsCustomFileItem(FormsCustomFileData formsCustomFileData)
        {
            if (formsCustomFileData == null)
            {
                throw new ArgumentNullException("formsCustomFileData");
            }

            this.Name = formsCustomFileData.Name;
            // The stored Data is the encoded form produced by EncodeToBase64, not the raw file
            // content.
            this.Data = formsCustomFileData.Data.EncodeToBase64();
        }

        public string Name { get; internal set; }

        public string Data { get; internal set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
