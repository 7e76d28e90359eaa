/*
 * Holds the window's bindable state: theme, current status, update progress, the device being
 * updated and flags for which help resources exist. Every property except AutoStart stores its
 * value and then raises a change notification carrying the property's name. Setting UpdateProgress
 * also sets UpdateProgressString, so one assignment raises two notifications.
 */
using TivaCUpdater.Model.Enum;
using WpfHelper;

namespace TivaCUpdater.Model
{
	public class StatusModel : ObservableObject
	{
		public StatusModel() : base(false)
		{ }

		public Enum.Theme SelectedTheme
		{
			get => selectedTheme;
			set
			{
				selectedTheme = value;
				// The name string must match the property name exactly, or bound views won't
				// refresh; the same holds for every setter below.
				RaisePropertyChangedEvent("SelectedTheme");
			}
		}

		/// <summary>
		/// Plain auto-property with no notification, so a binding will not see changes made after
		/// it first reads the value.
		/// </summary>
		public bool AutoStart
		{
			get;
			set;
		}

		public Status CurrentStatus
		{
			get => currentStatus;
			set
			{
				currentStatus = value;
				RaisePropertyChangedEvent("CurrentStatus");
			}
		}

		public int UpdateProgress
		{
			get => updateProgress;
			set
			{
				updateProgress = value;
				RaisePropertyChangedEvent("UpdateProgress");
				// Only values strictly between 0 and 100 get a label: 42 gives "42%", while 0, 100
				// or anything outside that range gives an empty string.
				if (updateProgress > 0 && updateProgress < 100)
					UpdateProgressString = updateProgress.ToString() + "%";
				else
					UpdateProgressString = string.Empty;
			}
		}

		public string UpdateProgressString
		{
			get => updateProgressString;
			set
			{
				updateProgressString = value;
				RaisePropertyChangedEvent("UpdateProgressString");
			}
		}

		public NodeModel UpdatingDevice
		{
			get => updatingDevice;
			set
			{
				updatingDevice = value;
				RaisePropertyChangedEvent("UpdatingDevice");
			}
		}

		public bool StartingUpdate
		{
			get => startingUpdate;
			set
			{
				startingUpdate = value;
				RaisePropertyChangedEvent("StartingUpdate");
			}
		}

		public bool IsHelpFileAvailable
		{
			get => isHelpFileAvailable;
			set
			{
				isHelpFileAvailable = value;
				RaisePropertyChangedEvent("IsHelpFileAvailable");
			}
		}

		public bool IsReadmeAvailable
		{
			get => isReadmeAvailable;
			set
			{
				isReadmeAvailable = value;
				RaisePropertyChangedEvent("IsReadmeAvailable");
			}
		}

		public bool IsFirmwareDirectoryAvailable
		{
			get => isFirmwareDirectoryAvailable;
			set
			{
				isFirmwareDirectoryAvailable = value;
				RaisePropertyChangedEvent("IsFirmwareDirectoryAvailable");
			}
		}

		public bool IsLogDirectoryAvailable
		{
			get => isLogDirectoryAvailable;
			set
			{
				isLogDirectoryAvailable = value;
				RaisePropertyChangedEvent("IsLogDirectoryAvailable");
			}
		}

		public int HelpWindowEntries
		{
			get => helpWindowEntries;
			set
			{
				helpWindowEntries = value;
				RaisePropertyChangedEvent("HelpWindowEntries");
			}
		}

		#region Private members

		private Enum.Theme selectedTheme;
		private Status currentStatus;
		/// <summary>
		/// Starts empty to match the initial progress of 0.
		/// </summary>
		private string updateProgressString = string.Empty;
		private int updateProgress = 0;
		private NodeModel updatingDevice = null;
		/// <summary>
		/// Starts true, unlike the other flags, which start false.
		/// </summary>
		private bool startingUpdate = true;
		private bool isHelpFileAvailable = false;
		private bool isReadmeAvailable = false;
		private bool isFirmwareDirectoryAvailable = false;
		private bool isLogDirectoryAvailable = false;
		private int helpWindowEntries = 0;

		#endregion
	}
}
