/*
 * Copies a form link record into an item that serializes to JSON. The item holds its id, the form
 * id, the title, the parameters and the menu position.
 */
using System;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormLinkItem
    {
        public FormLinkItem(FormLinkData formLinkData)
        {
            if (formLinkData == null)
            {
                throw new ArgumentNullException("formLinkData");
            }

            this.Id = formLinkData.Id;
            this.FormId = formLinkData.FormId;
            this.FormLinkTitle = formLinkData.FormLinkTitle;
            this.FormParameters = formLinkData.FormParameters;
            this.MenuOrder = formLinkData.MenuOrder;
        }

        public Guid Id { get; internal set; }
        public Guid FormId { get; internal set; }
        public string FormLinkTitle { get; internal set; }
        public string FormParameters { get; internal set; }
        /// <summary>
        /// MenuOrder is copied as is, and nothing in this class sorts by it.
        /// </summary>
        public int MenuOrder { get; internal set; }

        /// <summary>
        /// Returns the JSON text of the public properties rather than the type name.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
