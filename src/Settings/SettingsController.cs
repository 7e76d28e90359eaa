/*
 * Loads and saves ApplicationSettings as XML in a settings folder next to the running assembly.
 * The constructor builds the path and serializer and creates the folder if it is missing. If the
 * file is also missing, it creates the file and writes default settings into it; otherwise it
 * loads the file. Afterwards, callers read or change ApplicationSettings and call
 * SaveApplicationSettings to persist it.
 */
using System.IO;
using System.Reflection;
using System.Xml.Serialization;


namespace TivaCUpdater.Settings
{
    public class SettingsController
    {
        public ApplicationSettings ApplicationSettings;

        private string _applicationSettingsFilePath;
        private const string SettingsDir = "settings";
        private const string ApplicationSettingsFileName = "ApplicationSettings.xml";
        private XmlSerializer _serializer;

        public SettingsController()
        {
            string settingsDir = Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), SettingsDir);
            _applicationSettingsFilePath = Path.Combine(settingsDir, ApplicationSettingsFileName);
            _serializer = new XmlSerializer(typeof(ApplicationSettings));

            if (!Directory.Exists(settingsDir))
                Directory.CreateDirectory(settingsDir);

            if (!File.Exists(_applicationSettingsFilePath))
            {
                // The empty file is closed at once so that the StreamWriter in
                // SaveApplicationSettings can open it.
                File.Create(_applicationSettingsFilePath).Close();
                this.ApplicationSettings = new ApplicationSettings();
                SaveApplicationSettings();
                return;
            }

            LoadApplicationSettings();
        }

        public void LoadApplicationSettings()
        {
            try
            {
                using (StreamReader reader = new StreamReader(_applicationSettingsFilePath))
                {
                    this.ApplicationSettings = (ApplicationSettings)_serializer.Deserialize(reader);
                }
            }
            catch
            {
                // Any read or parse error, such as an empty or malformed file, gives default
                // settings and leaves the file as it is.
                this.ApplicationSettings = new ApplicationSettings();
            }
        }

        public void SaveApplicationSettings()
        {
            try
            {
                // StreamWriter overwrites the whole file. Any exception is swallowed, so the
                // caller cannot tell that a save failed.
                using (StreamWriter writer = new StreamWriter(_applicationSettingsFilePath))
                {
                    _serializer.Serialize(writer, this.ApplicationSettings);
                }
            }
            catch
            {
            }
        }
    }
}
