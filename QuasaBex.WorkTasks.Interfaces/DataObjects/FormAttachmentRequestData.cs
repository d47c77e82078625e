/*
 * Copies the file fields of a FormAttachmentData into a separate object at construction; the copy
 * keeps no link to the source, so later assignments to either side don't reach the other.
 */
using System;
using System.Diagnostics;

namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    /// <summary>
    /// The wire form of an attachment sent to the server: its file fields without the table ones.
    /// </summary>
    [DebuggerNonUserCode]
    public class FormAttachmentRequestData
    {
        public FormAttachmentRequestData(FormAttachmentData formAttachmentData)
        {
            // A null source throws ArgumentNullException naming the parameter before any field is
            // read.
            if (formAttachmentData == null)
            {
                throw new ArgumentNullException("formAttachmentData");
            }

            // Each field is copied by hand, so a new attachment field is sent only once it is also
            // copied here.
            this.Id = formAttachmentData.Id;
            this.FileName = formAttachmentData.FileName;
            this.FilePath = formAttachmentData.FilePath;
            this.FileData = formAttachmentData.FileData;
            this.StorageType = formAttachmentData.StorageType;
            this.Settings = formAttachmentData.Settings;
            this.IsInbox = formAttachmentData.IsInbox;
        }

        public Guid Id { get; set; }

        public string FileName { get; set; }

        public string FilePath { get; set; }

        public string FileData { get; set; }

        public int StorageType { get; set; }

        public string Settings { get; set; }

        public int IsInbox { get; set; }
    }
}
