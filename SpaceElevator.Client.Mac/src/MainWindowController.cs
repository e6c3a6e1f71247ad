using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using AppKit;
using Foundation;
using log4net;
using Ralnedex.SpaceElevator.Domain;
using SpaceElevator.Client.Mac.Properties;
using SpaceElevator.Client.Mac.ViewModels;

namespace SpaceElevator.Client.Mac
{
	/// <summary>
	/// The main window: one row a project being downloaded. It takes each launch link through
	/// ElevatorEntityManager and answers the manager's questions with dialogs.
	/// </summary>
	[Register("MainWindowController")]
	public class MainWindowController : NSWindowController
	{
		public static readonly ILog Log = LogManager.GetLogger(typeof(MainWindowController));

		/// <summary>
		/// The app's OAuth client, used when a link carries a one-time code.
		/// </summary>
		const string ClientId = "space-elevator-client-mac";
		const string ClientSecret = "space-elevator-client-mac-secret";

		readonly ElevatorEntityManager _manager = new ElevatorEntityManager();
		readonly List<ProjectEntityViewModel> _rows = new List<ProjectEntityViewModel>();
		string _nextUrl;

		[Outlet]
		NSCollectionView DownloadsCollectionViewOutlet { get; set; }

		public MainWindowController() : base("MainWindow")
		{
			ElevatorEntityManager.DownloadPath = string.IsNullOrEmpty(Settings.Default.DownloadPath)
				? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads")
				: Settings.Default.DownloadPath;
			ElevatorEntityManager.MaxChunkSize = Settings.Default.MaxChunkSize;
			_manager.ErrorMessagePrompt += (sender, e) => BeginInvokeOnMainThread(() => Ask(e.ErrorType, e.ErrorMessage, "Ok"));
			_manager.PickDownloadFolderPrompt += PickDownloadFolder;
			_manager.SearchQueryPrompt += (sender, e) => e.DoWeProceed =
				Ask("Search in progress", "Files are still being found for an earlier link. Stop that and download the new link?", "Yes", "No") == 0;
			_manager.BulkFileOverwritePrompt += (sender, e) => e.Overwrite =
				Ask("Files exist", string.Format("{0} of the {1} files already exist in the download folder. Overwrite them?", e.ExistingFileCount, e.TotalFileCount), "Overwrite", "Skip") == 0;
			_manager.NoDiskSpaceMessage += (sender, e) => e.CancelDownloads =
				Ask("Not enough disk space", string.Format("The download needs {0}, but only {1} is free.", e.RequiredSize, e.AvailableSize), "Cancel Downloads", "Download Anyway") == 0;
		}

		public new MainWindow Window
		{
			get { return (MainWindow)base.Window; }
		}

		public override void WindowDidLoad()
		{
			Window.Delegate = new MainWindowDelegate(this);
			DownloadsCollectionViewOutlet.ItemPrototype = new DownloadItemViewController();
		}

		/// <summary>
		/// A link from the service's web site: its folder is asked for, its files found while the
		/// progress window shows, then one row a project, downloading.
		/// </summary>
		public void HandleUrl(string url)
		{
			if (_manager.SearchExecuter.IsASearchGoingOn)
			{
				// The running search ends first; the new link follows once its last progress is shown.
				_nextUrl = _manager.MayHandleNewLink() ? url : _nextUrl;
				return;
			}
			var options = _manager.ReadLink(url, ClientId, ClientSecret);
			string folder = options == null ? null : _manager.PickDownloadFolder();
			if (folder == null)
			{
				return;
			}
			var progress = new SearchQueryProgressWindowController(_manager.SearchExecuter, _manager.ResourceManifestLogic);
			var search = Task.Run(() => _manager.FindProjects(options, folder));
			NSApplication.SharedApplication.RunModalForWindow(progress.Window);
			var projects = search.Result;
			if (_nextUrl != null)
			{
				string next = _nextUrl;
				_nextUrl = null;
				BeginInvokeOnMainThread(() => HandleUrl(next));
			}
			if (!_manager.PrepareDownloads(projects))
			{
				return;
			}
			_rows.AddRange(projects.Select(project => new ProjectEntityViewModel(project)));
			DownloadsCollectionViewOutlet.Content = _rows.ToArray();
			_manager.StartDownloads(projects);
		}

		public void OpenAbout()
		{
			NSApplication.SharedApplication.RunModalForWindow(new AboutWindowController().Window);
		}

		/// <summary>
		/// The settings window changes the manager's settings; they are kept for the next runs.
		/// </summary>
		public void OpenPreferences()
		{
			NSApplication.SharedApplication.RunModalForWindow(new SettingsWindowController().Window);
			Settings.Default.DownloadPath = ElevatorEntityManager.DownloadPath;
			Settings.Default.MaxChunkSize = ElevatorEntityManager.MaxChunkSize;
			Settings.Default.Save();
		}

		public void ShowHelp()
		{
			NSWorkspace.SharedWorkspace.OpenUrl(new NSUrl(Settings.Default.HelpUrl));
		}

		/// <summary>
		/// While a project downloads, closing asks first.
		/// </summary>
		public bool ConfirmShouldCloseWindow()
		{
			if (!_rows.Any(row => row.DownloadingItem.TransferState == TransferState.Downloading))
			{
				return true;
			}
			return Ask("Downloads in progress", "Files are still downloading. Close and stop the downloads?", "Close", "Cancel") == 0;
		}

		void PickDownloadFolder(object sender, PickDownloadFolderEventArgs e)
		{
			var confirm = new ConfirmDownloadWindowController();
			NSApplication.SharedApplication.RunModalForWindow(confirm.Window);
			e.SelectedFolder = confirm.SelectedDownloadPath;
			e.Cancel = string.IsNullOrEmpty(confirm.SelectedDownloadPath);
		}

		/// <summary>
		/// The index of the button chosen.
		/// </summary>
		static int Ask(string title, string message, params string[] buttons)
		{
			var alert = new NSAlert();
			foreach (var button in buttons)
			{
				alert.AddButton(button);
			}
			alert.MessageText = message;
			alert.Window.Title = title;
			alert.AlertStyle = NSAlertStyle.Warning;
			return (int)alert.RunModal() - 1000;
		}
	}
}
