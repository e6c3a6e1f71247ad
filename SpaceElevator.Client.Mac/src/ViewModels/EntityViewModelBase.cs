using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Input;
using AppKit;
using Foundation;
using Ralnedex.SpaceElevator.Domain;

namespace SpaceElevator.Client.Mac.ViewModels
{
	/// <summary>
	/// A file or a project as a collection row shows it: its item's notices are raised again here,
	/// and the row's buttons act on it through the commands.
	/// </summary>
	public class EntityViewModelBase : NSObject, INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public EntityViewModelBase(ElevatorEntityBase downloadingItem)
		{
			DownloadingItem = downloadingItem;
			DownloadingItem.PropertyChanged += (sender, e) => OnPropertyChanged(e.PropertyName);
			CancelDownloadCommand = new Command(() => DownloadingItem.Cancel());
			RetryDownloadCommand = new Command(Retry);
		}

		public ElevatorEntityBase DownloadingItem { get; private set; }

		public ICommand CancelDownloadCommand { get; private set; }

		public ICommand RetryDownloadCommand { get; private set; }

		public void ExecuteShowInFolder()
		{
			NSWorkspace.SharedWorkspace.OpenFile(DownloadingItem.Path);
		}

		/// <summary>
		/// A file waits again and starts at once unless another file of its project is downloading;
		/// that file's end then starts it.
		/// </summary>
		protected virtual void Retry()
		{
			var file = (ElevatorFile)DownloadingItem;
			file.RetryDownload();
			if (!file.ParentElevatorProject.Files.Any(f => f.TransferState == TransferState.Downloading))
			{
				file.ParentElevatorProject.Download();
			}
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		private class Command : ICommand
		{
			private readonly Action _execute;

			public Command(Action execute)
			{
				_execute = execute;
			}

			public event EventHandler CanExecuteChanged;

			public bool CanExecute(object parameter)
			{
				return true;
			}

			public void Execute(object parameter)
			{
				_execute();
			}
		}
	}
}
