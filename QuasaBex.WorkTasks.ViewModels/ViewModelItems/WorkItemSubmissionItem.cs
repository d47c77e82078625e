/*
 * Presents a submitted work item for listing. Subject and body are kept both raw and passed
 * through Utility.FormatHtmlText, with localized text for a missing subject. The update time is
 * shown in local time, and the selection flag comes from the caller. ToString gives JSON.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Localization;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class WorkItemSubmissionItem
    {
        public WorkItemSubmissionItem(WorkItemSubmissionData workItemSubmissionData, bool isSelected)
        {
            if (workItemSubmissionData == null)
            {
                throw new ArgumentNullException("workItemSubmissionData");
            }

            this.Id = workItemSubmissionData.Id;
            this.WorkItemId = workItemSubmissionData.WorkItemId;
            // A null or empty subject gives the WorkItem_List_NoSubject localized text in both
            // subject properties, the same rule WorkItemInfo uses.
            this.Subject = string.IsNullOrEmpty(workItemSubmissionData.Subject) ? LocalizationManager.GetLocalizedString("WorkItem_List_NoSubject") : workItemSubmissionData.Subject;
            this.SubjectWithoutHtmlTags = string.IsNullOrEmpty(workItemSubmissionData.Subject) ? LocalizationManager.GetLocalizedString("WorkItem_List_NoSubject") : Utility.FormatHtmlText(workItemSubmissionData.Subject);
            // A null or empty body becomes an empty string in both body properties, so neither is
            // ever null.
            this.Body = string.IsNullOrEmpty(workItemSubmissionData.Body) ? string.Empty : workItemSubmissionData.Body;
            this.BodyWithoutHtmlTags = string.IsNullOrEmpty(workItemSubmissionData.Body) ? string.Empty : Utility.FormatHtmlText(workItemSubmissionData.Body);
            // ToLocalTime runs before formatting, so the shown time is in the device's time zone.
            this.UpdatedDateTime = Utility.GetWorkItemDisplayDateTime(workItemSubmissionData.UpdatedDateTime.ToLocalTime());
            this.IsSelected = isSelected;
            this.ItemInConflict = workItemSubmissionData.ItemInConflict;
        }

        public Guid Id { get; internal set; }

        public Guid WorkItemId { get; internal set; }

        public string Subject { get; internal set; }

        public string SubjectWithoutHtmlTags { get; internal set; }

        public string Body { get; internal set; }

        public string BodyWithoutHtmlTags { get; internal set; }

        public string UpdatedDateTime { get; internal set; }

        public bool ItemInConflict { get; internal set; }

        public bool IsSelected { get; internal set; }

        /// <summary>
        /// Serializes the public properties with Json.NET.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
