/*
 * Declares a single event that delivers RFIDResponseEventArgs to its subscribers.
 */
using System;

namespace QuasaBex.WorkTasks.Interfaces.Forms
{
    public interface INotifyResponseReceived
    {
        event EventHandler<RFIDResponseEventArgs> OnResponseReceived;
    }
}
