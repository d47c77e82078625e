/*
 * Turns a queued workflow invocation into a display row. The update time is converted to local
 * time and formatted, and a localized message is built around the form name and, when present, the
 * button text. ToString gives JSON.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;
using QuasaBex.WorkTasks.Localization;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormInvokeWorkflowItem
    {
        public FormInvokeWorkflowItem(FormInvokeWorkflowData formInvokeWorkflowData, bool isSelected)
        {
            if (formInvokeWorkflowData == null)
            {
                throw new ArgumentNullException("formInvokeWorkflowData");
            }

            this.Id = formInvokeWorkflowData.Id;
            // ToLocalTime runs before formatting, so the shown time is in the device's time zone.
            this.UpdatedDateTime = Utility.GetWorkItemDisplayDateTime(formInvokeWorkflowData.UpdatedDateTime.ToLocalTime());
            this.IsSelected = isSelected;
            this.ItemInConflict = formInvokeWorkflowData.ItemInConflict;
            this.ErrorMessage = formInvokeWorkflowData.ErrorMessage;
            // A null or empty ButtonText picks the Outbox_List_Workflows_DisplayMessage template
            // and fills only @@FormName@@. Otherwise the DisplayMessageWithButtonText template has
            // both @@FormName@@ and @@ButtonText@@ replaced.
            this.DisplayMessage = string.IsNullOrEmpty(formInvokeWorkflowData.ButtonText) ? LocalizationManager.GetLocalizedString("Outbox_List_Workflows_DisplayMessage").Replace("@@FormName@@", formInvokeWorkflowData.FormName) : LocalizationManager.GetLocalizedString("Outbox_List_Workflows_DisplayMessageWithButtonText").Replace("@@FormName@@", formInvokeWorkflowData.FormName).Replace("@@ButtonText@@", formInvokeWorkflowData.ButtonText);
        }

        public Guid Id { get; internal set; }

        public string DisplayMessage { get; internal set; }
        
        public string UpdatedDateTime { get; internal set; }
        
        public bool ItemInConflict { get; internal set; }
        
        public bool IsSelected { get; internal set; }

        /// <summary>
        /// ErrorMessage alone can be set publicly after construction.
        /// </summary>
        public string ErrorMessage { get; set; }
        
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
