/*
 * Holds a process-wide overwrite setting and a count of files already on disk. DoBulkOverwrite
 * starts true through the static constructor, and each assignment is logged.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Common.Logging;

namespace Ralnedex.SpaceElevator.Domain
{
    public static class FileManager
    {
          public static readonly ILog Log = LogManager.GetLogger(typeof(FileManager));

          private static bool _doBulkOverwrite;

          public static bool DoBulkOverwrite
          {
              get { return _doBulkOverwrite; }
              set
              {
                  _doBulkOverwrite = value;
                  Log.DebugFormat("DoBulkOverwrite set to {0}", _doBulkOverwrite);
              }
          }

          static FileManager()
          {
              DoBulkOverwrite = true;
          }
          /// <summary>
          /// Counts, across all projects, the files whose actual download path already exists; for
          /// example, two projects with three and two files and one existing in each give 2. A null
          /// path counts as missing because File.Exists returns false.
          /// </summary>
          public static int HowManyFilesAlreadyExist(IEnumerable<ElevatorProject> projects)
          {
              int existingFilesCount = projects.Sum(project => project.Files.Count(file => File.Exists(file.AbsoluteDownloadPathToActualFile)));
              Log.DebugFormat("{0} files already exists",existingFilesCount);
              return existingFilesCount;
          }

    }
}
