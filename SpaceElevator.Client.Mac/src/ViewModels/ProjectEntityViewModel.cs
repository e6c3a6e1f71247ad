using System.Collections.Generic;
using System.Linq;
using Ralnedex.SpaceElevator.Domain;

namespace SpaceElevator.Client.Mac.ViewModels
{
	/// <summary>
	/// A project's row, with one child a file; the project is brought up to date as its files
	/// progress and after a project-wide cancel or retry.
	/// </summary>
	public class ProjectEntityViewModel : EntityViewModelBase
	{
		public ProjectEntityViewModel(ElevatorProject project) : base(project)
		{
			Children = project.Files.Select(file => new EntityViewModelBase(file)).ToList();
			foreach (var file in project.Files)
			{
				file.FileDownloadProgressChanged += (sender, e) => project.Update();
			}
			project.ProjectLevelChangeEvent += (sender, e) =>
			{
				project.UpdateProgressAndState();
				project.Update();
			};
		}

		public List<EntityViewModelBase> Children { get; private set; }

		public DownloadItemView DownloadItemView { get; set; }

		protected override void Retry()
		{
			var project = (ElevatorProject)DownloadingItem;
			project.RetryDownload();
			project.Download();
		}
	}
}
