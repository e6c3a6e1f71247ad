/*
 * Builds local download paths for files and keeps them within 255 characters. The first overload
 * builds nested "name-id" folders from name/id pairs and, if the result is too long, rebuilds them
 * with each name cut to six characters. The second takes a finished path and shortens its first
 * three relative folders to their ids, one after another, then falls back to the file id plus its
 * extension. Both reject rooted or parent-climbing relative paths and throw ArgumentException when
 * no candidate fits.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ralnedex.SpaceElevator.Domain
{
    using Common.Logging;
    using System.IO;

    public class ShortenFilePathStringForWindows
    {
        /// <summary>
        /// logger
        /// </summary>
        public static readonly ILog Log = LogManager.GetLogger(typeof (ShortenFilePathStringForWindows));

		/// <summary>
		/// Inclusive bound: a path of exactly 255 characters is accepted everywhere in this class.
		/// </summary>
		private const int MAX_LENGTH = 255;
		/// <summary>
		/// Names longer than this keep only their first six characters, e.g. "Sequencing" becomes
		/// "Sequen"; ids are never cut.
		/// </summary>
		private const int TRUNCATION_INDEX = 6;

		public static string MakePathWithinWindowsPathLimits(
			List<Tuple<string, string>>nameId, 
			string downloadRootPath, 
			string fileRelativeUrl)
		{
			string fullPath = FormatPath(nameId, downloadRootPath, fileRelativeUrl);

			// Only the truncating second pass runs when the plain "name-id" path is over the
			// limit; a path that fits is returned as built.
			if (fullPath.Length > MAX_LENGTH)
			{
				int oldLength = fullPath.Length;
				// The second pass truncates names and throws itself if still too long, so the
				// check below can only repeat that failure.
				fullPath = FormatPath(nameId, downloadRootPath, fileRelativeUrl, true);
				Log.DebugFormat("LONG PATH DETECTED: The download path was shortened from {0} to {1} characters", oldLength, fullPath.Length);
			}
			if (fullPath.Length > MAX_LENGTH)
			{
				Log.ErrorFormat("We did our best to make the download path fit within {0} characters, but could not, this download will probably fail later", MAX_LENGTH);
				throw new ArgumentException("The download path is too long, please try a download location with shorter path");
			}
			return fullPath;
		}

		public static string FormatPath(List<Tuple<string, string>>nameId, string downloadRootPath = "", string fileRelativeUrl = "", bool isTruncate = false)
		{
			string result = string.Empty;

            // Pairs are nested in list order, so the first pair is the outermost folder; a pair
            // whose name is null is skipped, but one with a name needs a non-null id for the Trim
            // call.
            foreach (Tuple<string, string> entityNameId in nameId)
            {
                if (entityNameId.Item1 != null)
                {
                    string entityId = entityNameId.Item2.Trim();
                    string entityName = Utils.RemoveIllegalPathChars(entityNameId.Item1.Trim());
                    // Leading dots are stripped so a name such as ".hidden" becomes the folder
                    // "hidden-" plus the id rather than a dot-folder.
                    while (entityName.Trim().StartsWith("."))
                    {
                        entityName = entityName.Remove(0, 1);
                    }
                    // Truncation happens after dot stripping, so "Sequencing" with id "123" gives
                    // "Sequen-123".
                    if (isTruncate && entityName.Length > TRUNCATION_INDEX)
                    {
                        entityName = entityName.Remove(TRUNCATION_INDEX);
                    }
                    result = Path.Combine(result, string.Join("-", entityName.Trim(), entityId));
                }
            }

			// Checked before combining, because Path.Combine would discard downloadRootPath if
			// fileRelativeUrl were rooted.
			EnsureRelativePathStaysInside(fileRelativeUrl);
			string path = Path.Combine(downloadRootPath, result, fileRelativeUrl);

			// Only the truncating pass enforces the limit; the plain pass returns an over-long
			// path for the caller to handle.
			if (isTruncate)
			{
				if (path.Length > MAX_LENGTH)
				{
					Log.DebugFormat("Even after shortening the path {0}, it still went over {1} and cant be accommodated", path.Length, MAX_LENGTH);
					throw new ArgumentException("This path can't be made short", result);
				}
				else
				{
					Log.DebugFormat("Length of path after shortening{0}", path.Length);
				}
			}
			// normalize both directory separators to the platform's separator
			path = path.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
            return path;
		}

		/// <summary>
		/// Shortens the file download path so that it fits within the Windows path length limit
		/// </summary>
		/// <param name="originalFullPath">storeDirectoryForFile</param>
		/// <param name="downloadRootPath">File download root path</param>
		/// <param name="fileRelativeUrl">relative path associated with file from Elevator object</param>
		/// <param name="fileID">File ID</param>
		public static string MakePathWithinWindowsPathLimits(string originalFullPath, string downloadRootPath, string fileRelativeUrl, string fileID)
		{
			EnsureRelativePathStaysInside(fileRelativeUrl);
			string proposedPath = originalFullPath;
			// Paths within the limit are returned untouched, but the relative path is still
			// checked for escape first.
			if (originalFullPath.Length > MAX_LENGTH)
			{
				string[] allDirNameId = fileRelativeUrl.Split(new char[] { '/' });
				int totalDirLevel = allDirNameId.Length;

				// Shortening needs at least project, run or workspace, result and one more
				// segment; with three or fewer segments an over-long path is returned unchanged.
				if (totalDirLevel > 3)
				{
					string projectDirNameID = allDirNameId[0];
					string runOrWorkSpaceDirNameID = allDirNameId[1];
					string resultDirNameID = allDirNameId[2];

					List<string> extractedDirNameIDs = new List<string>();
					for (int i = 3; i < totalDirLevel; i++)
					{
						extractedDirNameIDs.Add(allDirNameId[i]);
					}

					string childDepthPath = Path.Combine(extractedDirNameIDs.ToArray());
					// Example: "Proj-1/Run-2/Result-3/a/b.txt" keeps child path "a/b.txt" and
					// first tries "Proj-1/Run-2/3/a/b.txt".
					string shortenedResultNameID = ShortenNameIdPair(resultDirNameID);

					// a. shortened workspace/Run/result path
					string shortCut1 = Path.Combine(downloadRootPath, projectDirNameID, runOrWorkSpaceDirNameID, shortenedResultNameID, childDepthPath);
					if (shortCut1.Length <= MAX_LENGTH)
					{
						proposedPath = shortCut1;
					}
					else
					{
						// b. shortened Run/Workspace path
						string shortenedRunOrWorkspaceNameID = ShortenNameIdPair(runOrWorkSpaceDirNameID);
						// Each fallback keeps the earlier shortening, so this tries
						// "Proj-1/2/3/a/b.txt" and the next tries "1/2/3/a/b.txt".
						string shortCut2 = Path.Combine(downloadRootPath, projectDirNameID, shortenedRunOrWorkspaceNameID, shortenedResultNameID, childDepthPath);
						if (shortCut2.Length <= MAX_LENGTH)
						{
							proposedPath = shortCut2;
						}
						else
						{
							// c. shortened project
							string shortenedProjectNameID = ShortenNameIdPair(projectDirNameID);
							string shortCut3 = Path.Combine(downloadRootPath, shortenedProjectNameID, shortenedRunOrWorkspaceNameID, shortenedResultNameID, childDepthPath);
							if (shortCut3.Length <= MAX_LENGTH)
							{
								proposedPath = shortCut3;
							}
							else
							{
								// d. fileId + extension
								string fileExtension = string.Empty;
								// Only a dot after the last "/" starts an extension; a dot in a folder
								// name is not one.
								int indexOfExtensionPeriod = fileRelativeUrl.LastIndexOf(".", StringComparison.Ordinal);
								// For "a/b.tar.gz" the extension is ".gz"; for "dir.v2/file" the
								// last dot comes before the last slash, so there is none.
								if (indexOfExtensionPeriod > fileRelativeUrl.LastIndexOf("/", StringComparison.Ordinal))
								{
									fileExtension = fileRelativeUrl.Substring(indexOfExtensionPeriod, (fileRelativeUrl.Length - indexOfExtensionPeriod));
								}
								string workSpaceFileRelativePath = fileID + fileExtension;
								// The whole child path, including its subfolders, is replaced by
								// the file id, so files from different subfolders land in one
								// folder.
								string shortCut4 = Path.Combine(downloadRootPath, shortenedProjectNameID, shortenedRunOrWorkspaceNameID, shortenedResultNameID, workSpaceFileRelativePath);
								if (shortCut4.Length <= MAX_LENGTH)
								{
									proposedPath = shortCut4;
								}
								else
								{
									//e. Give up... no fitment found within permitted path length
									throw new ArgumentException("The download path is too long, please try a download location with shorter path");
								}
							}
						}
					}
				}
			}

			// Reference comparison on strings here still works for logging because proposedPath is
			// only reassigned to a newly built string.
			if (proposedPath != originalFullPath)
			{
				Log.DebugFormat("LONG PATH DETECTED: The download path was shortened from {0} to {1} characters", originalFullPath.Length, proposedPath.Length);
			}
			return proposedPath;
		}

		/// <summary>
		/// Throws when the file's relative path is rooted or climbs out of the download folder.
		/// </summary>
		private static void EnsureRelativePathStaysInside(string relativePath)
		{
			if (string.IsNullOrEmpty(relativePath))
			{
				return;
			}
			// A segment is rejected when it holds ".." and nothing but dots and spaces, such as
			// ".." or "...", while a name like "a..b" passes.
			if (Path.IsPathRooted(relativePath) ||
				relativePath.Split('/', '\\').Any(s => s.Contains("..") && s.Trim().TrimEnd('.').Length == 0))
			{
				throw new ArgumentException("The file path must be relative to the download location", "fileRelativeUrl");
			}
		}

		private static string ShortenNameIdPair(string nameIdPair)
		{
			string shortedNameIdPair = nameIdPair;
			// The last dash is used so names containing dashes still yield the id, e.g.
			// "My-Run-42" becomes "42"; input with no dash is returned whole.
			int indexOfDash = nameIdPair.LastIndexOf("-", StringComparison.Ordinal);
			if (indexOfDash != -1)
			{
				shortedNameIdPair = nameIdPair.Substring((indexOfDash + 1));
			}
			return shortedNameIdPair;
		}
	}
}
