/*
 * Holds the one setting that SettingsController saves as XML.
 */
namespace TivaCUpdater.Settings
{
    public class ApplicationSettings
    {
        public ApplicationSettings()
        {

        }

        public bool SkipPostUpdateRoutine { get; set; }
    }
}
