/*
 * Actions after an update; None is 0 and so the default.
 */
namespace TivaCUpdater.Updater.Data
{
    public enum PostUpdateRoutine
    {
        None = 0,
        RestoreAllDefParams = 1,
        EraseEepromMarker = 2,
    }
}
