/*
 * Represents a stored form submission for listing. It copies the identity, form, version and
 * instance XML of the record, formats the update time in local time for display, and serializes to
 * JSON.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormSubmissionItem
    {
        /// <summary>
        /// This constructor always starts unselected and leaves ErrorMessage null. Use the
        /// two-argument form to carry selection and the error message.
        /// </summary>
        public FormSubmissionItem(FormSubmissionData formSubmissionData)
        {
            if (formSubmissionData == null)
            {
                throw new ArgumentNullException("formSubmissionData");
            }

            this.Id = formSubmissionData.Id;
            this.FormId = formSubmissionData.FormId;
            this.Title = formSubmissionData.Title;
            this.Version = formSubmissionData.Version;
            // The instance XML is kept exactly as received, and no parsing or validation happens
            // here.
            this.InstanceXml = formSubmissionData.InstanceXml;
            this.UpdatedDateTime = Utility.GetWorkItemDisplayDateTime(formSubmissionData.UpdatedDateTime.ToLocalTime());
            this.IsSelected = false;
            this.ItemInConflict = formSubmissionData.ItemInConflict;
        }

        /// <summary>
        /// Works like the one-argument constructor, but selection comes from the caller and
        /// ErrorMessage is copied from the record.
        /// </summary>
        public FormSubmissionItem(FormSubmissionData formSubmissionData, bool isSelected)
        {
            if (formSubmissionData == null)
            {
                throw new ArgumentNullException("formSubmissionData");
            }

            this.Id = formSubmissionData.Id;
            this.FormId = formSubmissionData.FormId;
            this.Title = formSubmissionData.Title;
            this.Version = formSubmissionData.Version;
            this.InstanceXml = formSubmissionData.InstanceXml;
            this.UpdatedDateTime = Utility.GetWorkItemDisplayDateTime(formSubmissionData.UpdatedDateTime.ToLocalTime());
            this.IsSelected = isSelected;
            this.ItemInConflict = formSubmissionData.ItemInConflict;
            this.ErrorMessage = formSubmissionData.ErrorMessage;
        }
        public Guid Id { get; internal set; }

        public Guid FormId { get; internal set; }

        public string Title { get; internal set; }

        public string Version { get; internal set; }

        public string UpdatedDateTime { get; internal set; }

        public string InstanceXml { get; internal set; }

        /// <summary>
        /// Only IsSelected has a public setter, so callers can toggle selection after construction.
        /// </summary>
        public bool IsSelected { get; set; }

        public bool ItemInConflict { get; internal set; }

        public string ErrorMessage { get; internal set; }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
