/*
 * Builds a serializable view of a fill-form record by copying its fields and turning the view
 * definition into an encoded string. ToString renders the item as JSON. One constructor copies
 * everything, and the other can copy only what a listing needs.
 */
using System;
using System.Runtime.CompilerServices;

using Newtonsoft.Json;

using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Interfaces.Extensions;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FillFormItem
    {
        public FillFormItem(FillFormData fillFormData)
        {
            if (fillFormData == null)
            {
                throw new ArgumentNullException("fillFormData");
            }

            this.Id = fillFormData.Id;
            this.Title = fillFormData.Title;
            this.FormLinkTitle = fillFormData.FormLinkTitle;
            this.Version = fillFormData.Version;
            // A null or empty view definition becomes an empty string. Otherwise it goes through
            // Utility.EscapeDataString first and EncodeToBase64 second, in that order.
            this.ViewAndViewModel = string.IsNullOrEmpty(fillFormData.ViewAndViewModel) ? string.Empty : Utility.EscapeDataString(fillFormData.ViewAndViewModel).EncodeToBase64();
            this.FormParameters = fillFormData.FormParameters;
            this.FormLinkParameters = fillFormData.FormLinkParameters;
        }

        /// <summary>
        /// In listing mode only Id and Title are copied. The other string properties stay null,
        /// which keeps list entries small.
        /// </summary>
        public FillFormItem(FillFormData fillFormData, bool isOnlyForListing)
        {
            if (fillFormData == null)
            {
                throw new ArgumentNullException("fillFormData");
            }

            this.Id = fillFormData.Id;
            this.Title = fillFormData.Title;
            
            if (!isOnlyForListing)
            {
                this.FormLinkTitle = fillFormData.FormLinkTitle;
                this.Version = fillFormData.Version;
                this.ViewAndViewModel = string.IsNullOrEmpty(fillFormData.ViewAndViewModel) ? string.Empty : Utility.EscapeDataString(fillFormData.ViewAndViewModel).EncodeToBase64();
                this.FormParameters = fillFormData.FormParameters;
                this.FormLinkParameters = fillFormData.FormLinkParameters;
            }
        }

        public Guid Id { get; internal set; }

        public string Title { get; internal set; }

        public string FormLinkTitle { get; internal set; }

        public string Version { get; internal set; }

        public string ViewAndViewModel { get; internal set; }

        public string FormParameters { get; internal set; }

        /// <summary>
        /// Unlike the other properties, this one has a public setter, so code outside the assembly
        /// can change it after construction.
        /// </summary>
        public string FormLinkParameters { get; set; }

        public override string ToString()
        {
            // Json.NET writes every public property, including any nulls left by listing mode,
            // since null values are included by default.
            return JsonConvert.SerializeObject(this);
        }
    }
}
