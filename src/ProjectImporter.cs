/*
 * Copies the saved projects of one id's folder into another id's folder and rewrites their product
 * ids. ImportProjects reads the project ids from the source index, empties the target, mirrors the
 * source folder tree and copies the files. It then converts the copied index, followed by each
 * listed project, through JsonProductMapper. The helpers return false or empty results instead of
 * throwing, and any failed step counts every project as failed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace saved_project_migration
{
    struct ImportResult
    {
        public int SuccessfulCount;
        public int FailedCount;
    }

    static class ProjectImporter
    {
        /// <summary>
        /// Per-user roaming application data folder that holds one subfolder per id passed to
        /// ImportProjects.
        /// </summary>
        internal static readonly string
            PgxAppDataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PhotoGenie X");

        public static ImportResult ImportProjects(string SourceOpId, string TargetOpId)
        {
            string sourceDir = Path.Combine(PgxAppDataPath, SourceOpId, "Persistent");
            string sourceReserved = Path.Combine(sourceDir, "Reserved");
            string sourceProjects = Path.Combine(sourceDir, "Files", "projects");
            string sourceIndex = Path.Combine(sourceProjects, "index.json");

            string targetDir = Path.Combine(PgxAppDataPath, TargetOpId, "Persistent");
            string targetReserved = Path.Combine(targetDir, "Reserved");
            string targetProjects = Path.Combine(targetDir, "Files", "projects");
            string targetIndex = Path.Combine(targetProjects, "index.json");

            var result = new ImportResult();

            var projectList = GetProjectList(sourceIndex);
            // A missing source folder means there is nothing to import, even if an index could be
            // read.
            var projectCount = Directory.Exists(sourceDir) ? projectList.Count() : 0;

            // The && chain stops at the first false. The target is emptied first so that
            // File.Copy, which does not overwrite, finds no existing files. The folders are
            // mirrored before copying because File.Copy needs each target folder to exist.
            if (projectCount > 0
                && DeleteDirectory(targetDir)
                && CreateDirectories(sourceDir, targetDir)
                && CopyFiles(sourceReserved, targetReserved)
                && CopyFiles(sourceProjects, targetProjects))
            {
                // The call can replace projectList, so the loop below walks the ids it returns
                // rather than the ids read from the source index.
                var conversionResult = ConvertIndex(targetIndex, ref projectList);
                
                if (conversionResult.SuccessfulCount > 0)
                {
                    foreach (var projectId in projectList)
                    {
                        if (ConvertProject(Path.Combine(targetProjects, projectId + ".json")))
                        {
                            result.SuccessfulCount++;
                        }
                        else
                        {
                            result.FailedCount++;
                        }
                    }

                    // For example, suppose the index conversion reports 2 failures and the
                    // returned list has 3 ids, 1 of which fails to convert. The result is then 2
                    // successful and 3 failed.
                    result.FailedCount += conversionResult.FailedCount;
                }
                else
                {
                    // No index entry converted, so no project file is tried.
                    result.FailedCount = projectCount;
                }
            }
            else
            {
                result.FailedCount = projectCount;
            }

            return result;
        }

        #region Implementation
        private static IEnumerable<string> GetProjectList(string indexFile)
        {
            try
            {
                string indexJson = File.ReadAllText(indexFile);

                // ToList runs the query inside the try, so an unreadable file, invalid JSON or an
                // entry without an id all yield an empty list.
                return JArray.Parse(indexJson)
                    .Select(descriptor => descriptor["id"])
                    .Select(projectId => projectId.ToString())
                    .ToList();
            }
            catch
            {
                return Enumerable.Empty<string>();
            }
        }
        
        private static bool CreateDirectories(string sourceDir, string targetDir)
        {
            try
            {
                // Recreates each subfolder of sourceDir under targetDir by name and recurses into
                // it. Files are not copied here, and any I/O error returns false.
                foreach (string dir in Directory.EnumerateDirectories(sourceDir))
                {
                    string currentTargetDir = Path.Combine(
                        targetDir, Path.GetFileName(dir));

                    if (!Directory.Exists(currentTargetDir))
                    {
                        Directory.CreateDirectory(currentTargetDir);
                    }

                    if (!CreateDirectories(dir, currentTargetDir))
                        return false;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }
        
        private static bool DeleteDirectory(string path)
        {
            // A target that does not exist yet counts as deleted.
            if (!Directory.Exists(path))
                return true;

            try
            {
                DeleteDirectoryRecursive(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the folder with its files and subfolders.
        /// </summary>
        private static void DeleteDirectoryRecursive(string path)
        {
            // Directory.Delete without its recursive flag fails on a non-empty folder, so the
            // files and subfolders are removed first.
            foreach (string file in Directory.EnumerateFiles(path))
            {
                File.Delete(file);
            }

            foreach (string dir in Directory.EnumerateDirectories(path))
            {
                DeleteDirectoryRecursive(dir);
            }

            Directory.Delete(path);
        }
        
        private static bool CopyFiles(string sourceDir, string targetDir)
        {
            try
            {
                var files = Directory.EnumerateFiles(sourceDir, "*", SearchOption.AllDirectories);

                foreach (string file in files)
                {
                    // Cuts off the source prefix and its separator to get the relative path. For
                    // example, sourceDir "S\Reserved" and file "S\Reserved\a\b.json" give
                    // "a\b.json".
                    string targetPath = Path.Combine(targetDir, file.Substring(sourceDir.Length + 1));
                    File.Copy(file, targetPath);
                }
            }
            catch
            {
                return false;
            }

            return true;
        }

        private static bool ConvertProject(string projectFile)
        {
            try
            {
                JsonProductMapper.MapDefinition(projectFile);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static ImportResult ConvertIndex(string path, ref IEnumerable<string> projectList)
        {
            try
            {
                return JsonProductMapper.MapIndex(path, out projectList);
            }
            catch
            {
                // On failure, every project in the list is counted as failed.
                return new ImportResult { FailedCount = projectList.Count() };
            }
        }
        #endregion
    }
}
