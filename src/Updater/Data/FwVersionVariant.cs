/*
 * Version number forms: major only, major with minor, or Unknown at 2.
 */
namespace TivaCUpdater.Updater.Data
{
    public enum FwVersionVariant
    {
        Major = 0,
        MajorMinor = 1,
        Unknown = 2,
    }
}
