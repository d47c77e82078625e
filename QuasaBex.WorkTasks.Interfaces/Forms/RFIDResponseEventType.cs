/*
 * Three explicit response kinds: 0 for error, 1 for read complete and 2 for tag found.
 */
namespace QuasaBex.WorkTasks.Interfaces.Forms
{
    public enum RFIDResponseEventType
    {
        RFIDResponseError = 0,
        RFIDResponseReadComplete = 1,
        TagFound = 2
    }
}
