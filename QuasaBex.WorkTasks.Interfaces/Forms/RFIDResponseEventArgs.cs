using System;

namespace QuasaBex.WorkTasks.Interfaces.Forms
{
    /// <summary>
    /// The result of an RFID read: what happened and the text read, if any.
    /// </summary>
    public class RFIDResponseEventArgs : EventArgs
    {
        public RFIDResponseEventArgs(RFIDResponseEventType eventType)
            : this(eventType, null)
        {
        }

        public RFIDResponseEventArgs(RFIDResponseEventType eventType, string response)
        {
            this.EventType = eventType;
            this.Response = response;
        }

        public RFIDResponseEventType EventType { get; private set; }

        public string Response { get; private set; }
    }
}
