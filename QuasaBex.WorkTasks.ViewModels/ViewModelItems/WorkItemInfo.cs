/*
 * Converts either a personal work item record or a queue work item record into one display shape.
 * Both constructors map priority text to a number and substitute localized text for a missing
 * subject. They keep the subject and body both raw and passed through Utility.FormatHtmlText,
 * format the timestamp in local time, and map the activity name to a type code. Only the
 * personal-item constructor copies form, workflow and draft details. Only the queue constructor
 * sets the allocation state and the assignee.
 */
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Localization;
using System;
using System.Runtime.CompilerServices;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class WorkItemInfo
    {
        /// <summary>
        /// IsAllocated and AssignedTo are not set here, so they stay false and null.
        /// </summary>
        public WorkItemInfo(WorkItemData workItemData)
        {
            if (workItemData == null)
            {
                throw new ArgumentNullException("workItemData");
            }

            this.Id = workItemData.Id;

            int priority;
            // Numeric text is used as is, so "50" gives 50. Otherwise Low, Medium and High map to
            // 0, 34 and 67, and any other text gives 0, including null or a different case such as
            // "high".
            if (int.TryParse(workItemData.Priority, out priority))
            {
                this.Priority = priority;
            }
            else
            {
                switch (workItemData.Priority)
                {
                    case "Low":
                        this.Priority = 0;
                        break;

                    case "Medium":
                        this.Priority = 34;
                        break;

                    case "High":
                        this.Priority = 67;
                        break;

                    default:
                        this.Priority = 0;
                        break;
                }
            }

            this.IsFlagged = workItemData.IsFlagged;
            // A null or empty subject puts the localized WorkItem_List_NoSubject text into both
            // subject properties. Otherwise SubjectWithoutHtmlTags is the subject passed through
            // Utility.FormatHtmlText.
            this.Subject = string.IsNullOrEmpty(workItemData.Subject) ? LocalizationManager.GetLocalizedString("WorkItem_List_NoSubject") : workItemData.Subject;
            this.SubjectWithoutHtmlTags = string.IsNullOrEmpty(workItemData.Subject) ? LocalizationManager.GetLocalizedString("WorkItem_List_NoSubject") : Utility.FormatHtmlText(workItemData.Subject);
            // Both body properties become empty strings rather than null.
            this.Body = string.IsNullOrEmpty(workItemData.Body) ? string.Empty : workItemData.Body;
            this.BodyWithoutHtmlTags = string.IsNullOrEmpty(workItemData.Body) ? string.Empty : Utility.FormatHtmlText(workItemData.Body);
            // ToLocalTime runs before formatting, so the shown time is in the device's time zone.
            this.Time = Utility.GetWorkItemDisplayDateTime(workItemData.Timestamp.ToLocalTime());
            // Approval, Invoke Form and Information map to 1, 2 and 3, the same values as
            // WorkItemCategoryType. Any other name, including null, leaves ActivityType at 0, the
            // AllItems value.
            switch (workItemData.ActivityName)
            {
                case "Approval": this.ActivityType = 1; break;
                case "Invoke Form": this.ActivityType = 2; break;
                case "Information": this.ActivityType = 3; break;
            }
            this.InvokeFormId = workItemData.InvokeFormId;
            this.WorkflowName = workItemData.WorkflowName;
            this.ExecutionDetailsId = workItemData.ExecutionDetailsId;
            this.ShowSaveAsDraft = workItemData.ShowSaveAsDraft;
            this.CloseOnSaveAsDraft = workItemData.CloseOnSaveAsDraft;
            this.FormParameters = workItemData.FormParameters;
            this.WorkItemFieldData = workItemData.WorkItemFieldData;
            this.CanPutBackInSameQueue = workItemData.CanPutBackInSameQueue;
        }

        /// <summary>
        /// Queue items skip the form, workflow and draft fields. InvokeFormId stays Guid.Empty,
        /// those strings and WorkItemFieldData stay null, and the flags stay false.
        /// </summary>
        public WorkItemInfo(QueueWorkItemData queueWorkItemData)
        {
            if (queueWorkItemData == null)
            {
                throw new ArgumentNullException("queueWorkItemData");
            }

            this.Id = queueWorkItemData.Id;

            int priority;
            // Same priority mapping as the personal-item constructor: numbers as is, then Low 0,
            // Medium 34, High 67, and anything else 0.
            if (int.TryParse(queueWorkItemData.Priority, out priority))
            {
                this.Priority = priority;
            }
            else
            {
                switch (queueWorkItemData.Priority)
                {
                    case "Low":
                        this.Priority = 0;
                        break;

                    case "Medium":
                        this.Priority = 34;
                        break;

                    case "High":
                        this.Priority = 67;
                        break;

                    default:
                        this.Priority = 0;
                        break;
                }
            }

            this.IsFlagged = queueWorkItemData.IsFlagged;
            this.Subject = string.IsNullOrEmpty(queueWorkItemData.Subject) ? LocalizationManager.GetLocalizedString("WorkItem_List_NoSubject") : queueWorkItemData.Subject;
            this.SubjectWithoutHtmlTags = string.IsNullOrEmpty(queueWorkItemData.Subject) ? LocalizationManager.GetLocalizedString("WorkItem_List_NoSubject") : Utility.FormatHtmlText(queueWorkItemData.Subject);
            this.Body = string.IsNullOrEmpty(queueWorkItemData.Body) ? string.Empty : queueWorkItemData.Body;
            this.BodyWithoutHtmlTags = string.IsNullOrEmpty(queueWorkItemData.Body) ? string.Empty : Utility.FormatHtmlText(queueWorkItemData.Body);
            this.Time = Utility.GetWorkItemDisplayDateTime(queueWorkItemData.Timestamp.ToLocalTime());
            // Same activity mapping as above; an unmatched name leaves 0.
            switch (queueWorkItemData.ActivityName)
            {
                case "Approval": this.ActivityType = 1; break;
                case "Invoke Form": this.ActivityType = 2; break;
                case "Information": this.ActivityType = 3; break;
            }
            // Any status other than "UN", including null, counts as allocated.
            this.IsAllocated = queueWorkItemData.Status != "UN";
            this.AssignedTo = queueWorkItemData.AssignedTo;
        }

        public Guid Id { get; internal set; }

        public int Priority { get; internal set; }

        public bool IsFlagged { get; internal set; }

        public string Subject { get; internal set; }

        public string SubjectWithoutHtmlTags { get; internal set; }

        public string Body { get; internal set; }

        public string BodyWithoutHtmlTags { get; internal set; }

        public string Time { get; internal set; }

        public int ActivityType { get; internal set; }

        public Guid InvokeFormId { get; internal set; }

        public string WorkflowName { get; internal set; }

        public int ExecutionDetailsId { get; internal set; }

        public bool ShowSaveAsDraft { get; internal set; }

        public bool CloseOnSaveAsDraft { get; internal set; }

        public string FormParameters { get; internal set; }
        
        /// <summary>
        /// WorkItemFieldData and CanPutBackInSameQueue have public setters, unlike most properties
        /// here.
        /// </summary>
        public WorkItemFieldData WorkItemFieldData { get; set; }

        public bool IsAllocated { get; internal set; }

        public string AssignedTo { get; internal set; }

        public bool CanPutBackInSameQueue { get; set; }

        /// <summary>
        /// Json.NET writes all public properties, including those a constructor left unset.
        /// </summary>
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
