/*
 * Four states numbered implicitly from NotSubmitted = 0 to Drafted = 3, so reordering them changes
 * their values.
 */
namespace QuasaBex.WorkTasks.Interfaces.DataObjects
{
    public enum SubmissionStatus
    {
        NotSubmitted, 
        Submitted,
        Locked,
        Drafted
    }
}
