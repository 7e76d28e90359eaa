/*
 * Parses the command-line switches, then builds the model, controller and view-model graph and
 * attaches it to the main window. The switches are parsed into locals and take effect only after
 * logging is up. AutoStart and SelectedTheme reach the rest of the program only through the shared
 * StatusModel. If logging setup throws, nothing else is created.
 */
using System;
using System.Windows;
using TivaCUpdater.Communication;
using TivaCUpdater.Controller;
using TivaCUpdater.Logger;
using TivaCUpdater.Model;
using TivaCUpdater.View;
using TivaCUpdater.ViewModel;

namespace TivaCUpdater
{
    /// <summary>
    /// Start: reads the command line (-log &lt;level&gt;, -autostart, -theme &lt;name&gt;), sets up
    /// logging, creates the models and controllers and shows the main window.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            LogLevel logLevel = LogLevel.None;
            bool autoStart = false;
            Model.Enum.Theme theme = Model.Enum.Theme.Default;
            // Switches are compared exactly, so they are case-sensitive. Unknown arguments are
            // skipped. A -log or -theme with no following argument is ignored. The ++i consumes
            // the value, so "-theme -autostart" takes -autostart as the theme name rather than
            // setting autoStart.
            for (int i = 0; i < e.Args.Length; i++)
            {
                if (e.Args[i] == "-log" && i + 1 < e.Args.Length)
                    logLevel = LogManager.GetLogLevel(e.Args[++i]);
                else if (e.Args[i] == "-autostart")
                    autoStart = true;
                else if (e.Args[i] == "-theme" && i + 1 < e.Args.Length)
                    Enum.TryParse(e.Args[++i], out theme);   // an unknown name gives Default
            }

            // Shutdown does not leave this method, so the return is what keeps the window from
            // being built after a failed logging setup.
            try
            {
                LogManager.SetupLogging(logLevel);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
                Shutdown();
                return;
            }

            // Construction follows the constructor arguments: models first, controllers next, the
            // view model last. The one MainModel instance is shared by ConnController,
            // MainController and MainViewModel.
            StatusModel statusModel = new StatusModel();
            statusModel.AutoStart = autoStart;
            statusModel.SelectedTheme = theme;
            CommModel commModel = new CommModel();
            FileFirmwareDescriptor fileFirmwareDescriptor = new FileFirmwareDescriptor();
            MainModel mainModel = new MainModel(statusModel, commModel, fileFirmwareDescriptor);
            CommController commController = new CommController(commModel);
            ConnController connController = new ConnController(mainModel);
            MainController mainController = new MainController(mainModel, commController, connController);
            MainViewModel mainViewModel = new MainViewModel(mainModel, mainController);

            // DataContext is set before Show, so MainWindow's Loaded handler finds the
            // MainViewModel when it casts DataContext.
            MainWindow = new MainWindow();
            MainWindow.DataContext = mainViewModel;
            MainWindow.Show();
        }
    }
}
