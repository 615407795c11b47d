/*
 * Three outcomes of an update attempt: done, nothing to update, or failed.
 */
namespace Neptune.Updater
{
    public enum UpdateStatus
    {
        Success,
        NoUpdate,
        Failed
    }
}
