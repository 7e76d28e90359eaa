/*
 * View model for the main updater window. Its commands run controller operations off the UI
 * thread, and its read-only properties are computed from the shared status model and from the
 * firmware descriptor read from file. The constructor maps model property names to view model
 * property names, so one model change such as CurrentStatus raises notifications for every
 * property derived from it. A chained collection mirrors the model's nodes as NodeViewModel
 * instances and keeps a device count that sets the window width.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Threading;

using WpfHelper;
using Serilog;

using TivaCUpdater.Controller;
using TivaCUpdater.Model;
using TivaCUpdater.Model.Enum;
using TivaCUpdater.Utils;
using TivaCUpdater.Updater.Data;

namespace TivaCUpdater.ViewModel
{
    public class MainViewModel : ObservableObject
    {
        private MainModel mainModel;
        private MainController mainController;
        private ChainedObservableCollection<NodeViewModel, NodeModel> nodeViewModels;

        /// <summary>
        /// _deviceCounter is changed only by the node collection's add and remove callbacks, and is
        /// read by DeviceCounter and WindowWidth.
        /// </summary>
        private int _deviceCounter;
        /// <summary>
        /// _firmwareStatus holds the last text, so FirmwareStatus can return it for statuses it has
        /// no case for.
        /// </summary>
        private String _firmwareStatus;

        private NodeViewModel nodeOne;
        private NodeViewModel nodeTwo;

        public AsyncDelegateCommand WindowLoadedCommand { get; private set; }
        public AsyncDelegateCommand UpdateClickedCommand { get; private set; }
        public AsyncDelegateCommand MinimizeButtonClickCommand { get; private set; }
        public AsyncDelegateCommand CheckHelpFilesCommand { get; private set; }
        public AsyncDelegateCommand OpenHelpClickCommand { get; private set; }
        public AsyncDelegateCommand OpenReadmeClickCommand { get; private set; }


        public AsyncDelegateCommand OpenFirmwareDirClickCommand { get; private set; }
        public AsyncDelegateCommand OpenLogDirClickCommand { get; private set; }



        /// <summary>
        /// Every derived property that reads a model value must be chained below, or the UI will
        /// not refresh it when that value changes.
        /// </summary>
        public MainViewModel(MainModel mainModel, MainController mainController) : base(false)
        {
            this.mainModel = mainModel;
            this.mainController = mainController;

            WindowLoadedCommand = new AsyncDelegateCommand(WindowLoaded);
            UpdateClickedCommand = new AsyncDelegateCommand(UpdateClicked);
            MinimizeButtonClickCommand = new AsyncDelegateCommand(MinimizeButtonClick);
            CheckHelpFilesCommand = new AsyncDelegateCommand(CheckHelpFiles);
            OpenHelpClickCommand = new AsyncDelegateCommand(OpenHelp);
            OpenReadmeClickCommand = new AsyncDelegateCommand(OpenReadme);


            OpenFirmwareDirClickCommand = new AsyncDelegateCommand(OpenFirmwareDir);
            OpenLogDirClickCommand = new AsyncDelegateCommand(OpenLogDir);


            // Each property computed from CurrentStatus is chained to it individually, so a new
            // status-based property needs its own line here.
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "CurrentStatus");
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "ReadyToUpdate");
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "EnableClosing");
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "FirmwareStatus");
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "IsInFatalErrorState");
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "StatusText");
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "IsInitializing");
            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "IsUpdateFinished");

            AddChainedProperty(mainModel.StatusModel, "StartingUpdate", "StartingUpdate");
            AddChainedProperty(mainModel.StatusModel, "UpdateProgress", "UpdateProgress");
            AddChainedProperty(mainModel.StatusModel, "UpdateProgressString", "UpdateProgressString");
            // UpdatingStatus reads both UpdatingDevice and CurrentStatus, so it is chained to each
            // of them.
            AddChainedProperty(mainModel.StatusModel, "UpdatingDevice", "UpdatingStatus");

            AddChainedProperty(mainModel.StatusModel, "CurrentStatus", "UpdatingStatus");

            AddChainedProperty(mainModel.StatusModel, "IsHelpFileAvailable", "IsButtonOpenHelpFileVisible");
            AddChainedProperty(mainModel.StatusModel, "IsReadmeAvailable", "IsButtonOpenReadmeVisible");

            AddChainedProperty(mainModel.StatusModel, "IsFirmwareDirectoryAvailable", "IsButtonOpenFirmwareDirectoryVisible");
            AddChainedProperty(mainModel.StatusModel, "IsLogDirectoryAvailable", "IsButtonOpenLogDirectoryVisible");

            // HelpWindowHeight is computed from the entry count, so it is refreshed whenever
            // HelpWindowEntries changes.
            AddChainedProperty(mainModel.StatusModel, "HelpWindowEntries", "HelpWindowHeight");

            AddChainedProperty(mainModel.FileFirmwareDescriptor, "BuildVariant", "BuildVariant");
            AddChainedProperty(mainModel.FileFirmwareDescriptor, "FWTimeStamp", "BuildTimeStamp");

            // The first delegate wraps each node added to mainModel.Nodes and counts it. The
            // second runs on removal and decrements the count. Both raise WindowWidth as well as
            // DeviceCounter, because the width is computed from the count.
            nodeViewModels = new ChainedObservableCollection<NodeViewModel, NodeModel>(mainModel.Nodes,
                node => {
                    NodeViewModel nodeViewModel = new NodeViewModel(mainModel, node);

                    _deviceCounter++;
                    RaisePropertyChangedEvent("DeviceCounter", null);
                    RaisePropertyChangedEvent("WindowWidth", null);

                    return nodeViewModel;
                },
                nodeViewModel => {
                    _deviceCounter--;
                    RaisePropertyChangedEvent("DeviceCounter", null);
                    RaisePropertyChangedEvent("WindowWidth", null);
                }
            );
        }

        private async Task WindowLoaded(object sender)
        {
            // The startup work runs on a thread pool thread so that connecting to devices does not
            // block window loading.
            await Task.Run(() =>
            {
                // The row of asterisks has Title's length, so it frames the title line in the log.
                string underScore = new string('*', Title.Length);
                Log.Information(underScore);
                Log.Information(Title);
                Log.Information(underScore);
                Log.Information(ApplicationName + " " + ApplicationVersion);

                // InitConnection must complete first, because the auto-start check below reads the
                // status it leaves behind.
                mainController.InitConnection();

                //If False, Start only after user presses "Update" button.
                if (mainModel.StatusModel.AutoStart && mainModel.StatusModel.CurrentStatus == Status.ReadyForUpdate)
                {
                    // true marks the automatic start, while UpdateClicked passes false for a
                    // user-triggered update.
                    mainController.UpdateDevices(true);
                }
            });
        }

        public void Exit()
        {
            // A newline is appended after the exit line before shutdown is handed to the
            // controller.
            Log.Information("Exit " + Title + Environment.NewLine);
            mainController.Exit();
        }

        private async Task UpdateClicked(object sender)
        {
            await Task.Run(() =>
            {
                mainController.UpdateDevices(false);
            });
        }

        private async Task MinimizeButtonClick(object sender)
        {
            // The window state must be changed on the UI thread, so this command goes through the
            // dispatcher rather than Task.Run.
            await System.Windows.Application.Current.Dispatcher.InvokeAsync(() =>
            {
                System.Windows.Application.Current.MainWindow.WindowState = System.Windows.WindowState.Minimized;
            });
        }

        /// <summary>
        /// Like the other controller commands below, this wraps the call in Task.Run so the UI
        /// thread stays responsive while it runs.
        /// </summary>
        private async Task CheckHelpFiles(object sender)
        {
            await Task.Run(() =>
            {
                mainController.CheckHelpFiles();
            });
        }

        private async Task OpenHelp(object sender)
        {
            await Task.Run(() =>
            {
                mainController.OpenHelp(); 
            });
        }

        private async Task OpenReadme(object sender)
        {
            await Task.Run(() =>
            {
                mainController.OpenReadme();
            });
        }

        private async Task OpenFirmwareDir(object sender)
        {
            await Task.Run(() =>
            {
                mainController.OpenFirmwareDir();
            });
        }

        private async Task OpenLogDir(object sender)
        {
            await Task.Run(() =>
            {
                mainController.OpenLogDir();
            });
        }



        /** GUI **/
        public ChainedObservableCollection<NodeViewModel, NodeModel> NodeViewModels
        {
            get { return nodeViewModels; }
        }

        public Model.Enum.Theme SelectedTheme
        {
            get
            {
                return mainModel.StatusModel.SelectedTheme;
            }
        }

        public int DeviceCounter
        {
            get
            {
                return _deviceCounter;
            }
        }

        public int WindowWidth
        {
            get
            {
                // 768 is the width for zero or one device, and each further device adds 250 or
                // 252: two give 1018, three 1270 and four 1522. More than four falls back to 768.
                switch (_deviceCounter)
                {
                    case 0:
                    case 1:
                        return 768 + 0;
                    case 2:
                        return 768 + 250;
                    case 3:
                        return 768 + 502;
                    case 4:
                        return 768 + 754;
                    default:
                        return 768 + 0;
                }
            }
        }

        public int HelpWindowHeight
        {
            get
            {
                // Height grows by 40 per entry from 180 for one entry, so 3 entries give 260. No
                // entries give 160, and four or more are capped at 300.
                switch (mainModel.StatusModel.HelpWindowEntries)
                {
                    case 0:
                        return 160;
                    case 1:
                        return 180;
                    case 2:
                        return 220;
                    case 3:
                        return 260;
                    case 4:
                        return 300;
                    default:
                        return 300;
                }
            }
        }

        public Status CurrentStatus
        {
            get
            {
                return mainModel.StatusModel.CurrentStatus;
            }
        }

        public string StatusText
        {
            get
            {
                // This shows the Description attribute of the current Status member if it has one,
                // and its name otherwise.
                return EnumUtils.GetEnumDescription(CurrentStatus);
            }
            
        }

        public bool IsInFatalErrorState
        {
            get
            {
                // This relies on every fatal Status value being numerically at or above
                // FatalErrorCategory.
                return CurrentStatus >= Status.FatalErrorCategory;
            }
        }

        public string Title
        {
            get
            {
                // Each theme has its own window title, and an unknown theme uses the default one.
                // WindowLoaded also writes this title to the log.
                switch (SelectedTheme)
                {
                    case Model.Enum.Theme.Default:
                        return "USB Firmware Updater";
                    case Model.Enum.Theme.QuavinexRelease:
                        return "bcc Updater";
                    case Model.Enum.Theme.Foobar:
                        return "Foobar Updater";
                    default:
                        return "USB Firmware Updater";
                }
            }
        }


        public String FirmwareStatus
        {
            get
            {
                // Every status ordered below IdentifyingFirmware counts as still scanning. Any
                // later status other than ReadyForUpdate or NoFirmware returns the previous text
                // unchanged, which is null if nothing was set yet.
                if (CurrentStatus < Status.IdentifyingFirmware)
                {
                    _firmwareStatus = "Init & scanning Firmware..";
                }
                else if (CurrentStatus == Status.ReadyForUpdate)
                {
                    // The firmware file's product code and build variant select the variant that
                    // controls how GetFwVersionString formats the version.
                    FwVersionVariant versionVariant = CalrenorDevices.GetVersionVariant(mainModel.FileFirmwareDescriptor.ProductCode, mainModel.FileFirmwareDescriptor.BuildVariant);
                    _firmwareStatus = "Firmware " + StringHelper.GetFwVersionString(mainModel.FileFirmwareDescriptor.FWVersion, versionVariant) + " found";
                }
                else if (CurrentStatus == Status.NoFirmware)
                {
                    _firmwareStatus = "No valid Firmware found";
                }
                return _firmwareStatus;
            }
        }


        public String BuildVariant
        {
            get
            {
                return StringHelper.GetBuildVariantString(mainModel.FileFirmwareDescriptor.BuildVariant);
            }
        }


        public String BuildTimeStamp
        {
            get
            {
                return StringHelper.GetTimestampString(mainModel.FileFirmwareDescriptor.FWTimeStamp);
            }
        }


        public bool IsInitializing
        {
            get
            {
                // Both the startup state and the state right after a device connects count as
                // initializing.
                return CurrentStatus == Status.Init || CurrentStatus == Status.DeviceConnected;
            }
        }


        public bool IsUpdateFinished
        {
            get
            {
                // Failure is detected by testing that all UpdateFailedCategory bits are present in
                // the status, so every failure value must contain those bits.
                return (CurrentStatus == Status.UpdateSuccessful) || ((CurrentStatus & Status.UpdateFailedCategory) == Status.UpdateFailedCategory);
            }
        }


        public bool ReadyToUpdate
        {
            get
            {
                return CurrentStatus == Status.ReadyForUpdate;
            }
        }


        public bool EnableClosing
        {
            get
            {
                // Closing is blocked only while Updating or FinalizingUpdate, and is allowed in
                // every other status, including errors.
                return !(CurrentStatus == Status.Updating || CurrentStatus == Status.FinalizingUpdate);
            }
        }


        public bool StartingUpdate
        {
            get
            {
                return mainModel.StatusModel.StartingUpdate;
            }
        }

        public int UpdateProgress
        {
            get
            {
                return mainModel.StatusModel.UpdateProgress;
            }
        }

        public string UpdateProgressString
        {
            get
            {
                return mainModel.StatusModel.UpdateProgressString;
            }
        }

        public string UpdatingStatus
        {
            get
            {
                Status status = mainModel.StatusModel.CurrentStatus;
                // Early phases show their own description.
                if ( status == Status.Init ||
                     status == Status.DeviceConnected ||
                     status == Status.IdentifyingFirmware ||
                     status == Status.ReadyForUpdate ||
                     status == Status.WaitForBackup ||
                     status == Status.WaitForExtraTimeForBackup )
                {
                    return EnumUtils.GetEnumDescription(mainModel.StatusModel.CurrentStatus);
                }
                else if (mainModel.StatusModel.CurrentStatus >= Status.FatalErrorCategory)
                {
                    return "Fatal Error!";
                }
                else if (mainModel.StatusModel.CurrentStatus >= Status.UpdateFailedCategory)
                {
                    return "Update Failed!";
                }
                else if (mainModel.StatusModel.UpdatingDevice != null && mainModel.StatusModel.CurrentStatus == Status.Updating)
                {
                        return "Updating Node " + mainModel.StatusModel.UpdatingDevice.NodeID;
                }

                return string.Empty;
            }
        }


        public NodeViewModel NodeOne
        {
            get
            {
                return nodeOne;
            }
            private set
            {
                nodeOne = value;
                // The setter raises the change itself because this property is not chained to any
                // model property.
                RaisePropertyChangedEvent("NodeOne", null);
            }
        }

        public NodeViewModel NodeTwo
        {
            get
            {
                return nodeTwo;
            }
            private set
            {
                nodeTwo = value;
                RaisePropertyChangedEvent("NodeTwo", null);
            }
        }

        /**
         * ApplicationName in Start
         */
        public string ApplicationName
        {
            get
            {
                // Reads the title from this assembly's AssemblyTitle attribute. WindowLoaded logs
                // it together with the version at startup.
                return ((AssemblyTitleAttribute)Assembly.GetExecutingAssembly().GetCustomAttribute(typeof(AssemblyTitleAttribute))).Title;
            }
        }

        /**
         * Assembly Version of the exe-file
         */
        public string ApplicationVersion
        {
            get
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                return String.Format("v{0}.{1}.{2}", version.Major, version.Minor, version.Build);
            }
        }

        /**
         * Assembly Copyright Text
         */
        public string Copyright
        {
            get
            {
                // Read from the version resource of the entry executable, not from this assembly's
                // attributes.
                return FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).LegalCopyright;
            }
        }

        /**
         * Company
         */
        public string Company
        {
            get
            {
                // The company name comes from the executable's version resource, and a location
                // suffix chosen by theme is appended to it.
                string company = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location).CompanyName;
                switch (SelectedTheme)
                {
                    case Model.Enum.Theme.Default:
                        company += ", CH - 0000 Sampletown";
                        break;
                    case Model.Enum.Theme.QuavinexRelease:
                        company += ", CH - 0001 Otherville";
                        break;
                    case Model.Enum.Theme.Foobar:
                        company += ", CH - 0000 Sampletown";
                        break;
                    default:
                        company += ", CH - 0000 Sampletown";
                        break;
                }
                return company;
            }
        }

        /**
         * web page address
         */
        public string URL
        {
            get
            {
                // Link target per theme, shown with URLDescription as its visible text. Unknown
                // themes use the default link.
                switch (SelectedTheme)
                {
                    case Model.Enum.Theme.Default:
                        return "https://www.vendor.example/";
                    case Model.Enum.Theme.QuavinexRelease:
                        return "https://www.customer.example/";
                    case Model.Enum.Theme.Foobar:
                        return "https://www.google.ch/";
                    default:
                        return "https://www.vendor.example/";
                }
            }
        }

        public string URLDescription
        {
            get
            {
                switch (SelectedTheme)
                {
                    case Model.Enum.Theme.Default:
                        return "vendor.example";
                    case Model.Enum.Theme.QuavinexRelease:
                        return "customer.example";
                    case Model.Enum.Theme.Foobar:
                        return "foobar.com";
                    default:
                        return "vendor.example";
                }
            }
        }

        public bool IsButtonOpenHelpFileVisible
        {
            get
            {
                // These four visibility flags mirror status model values and are refreshed through
                // the chaining set up in the constructor.
                return mainModel.StatusModel.IsHelpFileAvailable;
            }
        }

        public bool IsButtonOpenReadmeVisible
        {
            get
            {
                return mainModel.StatusModel.IsReadmeAvailable;
            }
        }


        public bool IsButtonOpenFirmwareDirectoryVisible
        {
            get
            {
                return mainModel.StatusModel.IsFirmwareDirectoryAvailable;
            }
        }

        public bool IsButtonOpenLogDirectoryVisible
        {
            get
            {
                return mainModel.StatusModel.IsLogDirectoryAvailable;
            }
        }


    }

}
