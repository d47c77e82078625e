/*
 * Wraps an attachment record for display. It copies the record's identity, file path, file data
 * and conflict flag, takes the selection state from the caller, and serializes itself to JSON in
 * ToString.
 */
using System;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using QuasaBex.WorkTasks.Interfaces.DataObjects;

namespace QuasaBex.WorkTasks.ViewModels.ViewModelItems
{
    public class FormAttachmentItem
    {
        public FormAttachmentItem(FormAttachmentData formAttachmentData, bool isSelected)
        {
            if (formAttachmentData == null)
            {
                throw new ArgumentNullException("formAttachmentData");
            }

            this.Id = formAttachmentData.Id;
            // When the record has no file name, the path is used as the display name. For example,
            // a null name with path "a.pdf" gives FileName "a.pdf".
            this.FileName = string.IsNullOrEmpty(formAttachmentData.FileName) ? formAttachmentData.FilePath : formAttachmentData.FileName;
            this.FilePath = formAttachmentData.FilePath;
            // Selection comes from the caller, not from the record.
            this.IsSelected = isSelected;
            this.ItemInConflict = formAttachmentData.ItemInConflict;
            this.FileData = formAttachmentData.FileData;
        }

        public Guid Id { get; internal set; }
        
        public string FileName { get; set; }
        
        public string FilePath { get; set; }
        
        public string FileData { get; set; }
        
        public bool IsSelected { get; internal set; }
        
        public bool ItemInConflict { get; internal set; }
        
        public override string ToString()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
