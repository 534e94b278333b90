/*
 * Lists five job states; an unset JobState defaults to Queued, value zero.
 */
namespace GaldeLio.ViewModels
{
    public enum JobState
    {
        Queued,
        Running,
        Succeeded,
        Failed,
        Canceled
    }
}
