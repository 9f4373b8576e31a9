/*
 * Installs an update by copying a source directory tree into the application's base directory and
 * overwriting existing files. When an old-version directory is given, each file about to be
 * replaced is first moved there under the same relative path, which keeps a backup of the previous
 * version. CopyFiles handles the top-level files and passes each subdirectory to CopyDirs.
 * CopyDirs recurses and keeps the original root so that relative paths can be computed. RemoveDir
 * deletes a tree and ignores any failure.
 */
using System;
using System.IO;

namespace detect_agent_auto_update_service
{
    class Utils
    {
        internal static void CopyFiles(String path, String oldVersionDir)
        {
            if (!Directory.Exists(path)) return;
            String[] files_root_update = Directory.GetFiles(path);
            String[] dirs_root_update = Directory.GetDirectories(path);
            // ko có file và thư mục thì ko cần thực hiện nữa.
            if (files_root_update.Length == 0 && dirs_root_update.Length == 0) return;
            // copy the file not in folder
            foreach (String file_copy_path in files_root_update)
            {
                String filename = Path.GetFileName(file_copy_path);
                String pathToCopyInsideAppDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, filename);
                // The existing file is moved before it is overwritten so that it is preserved. For
                // top-level files, oldVersionDir must already exist, because only subfolder paths
                // are created below.
                if (oldVersionDir != null && File.Exists(pathToCopyInsideAppDir))
                {
                    File.Move(pathToCopyInsideAppDir, Path.Combine(oldVersionDir, filename));
                }
                File.Copy(file_copy_path, pathToCopyInsideAppDir, true);
            }

            foreach (String dirPath in dirs_root_update)
            {
                CopyDirs(dirPath, path, oldVersionDir);
            }
        }
        private static void CopyDirs(String dirPath, String rootDir, String oldVersionDir)
        {
            // createDirIfNotExit.
            String newDirpath = dirPath.Replace(rootDir + "\\", "");
            newDirpath = newDirpath.Replace(rootDir + "/", "");

            String dirPath_copy_to = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, newDirpath);
            if (!Directory.Exists(dirPath_copy_to))
            {
                Directory.CreateDirectory(dirPath_copy_to);
            }

            String[] files_root_update = Directory.GetFiles(dirPath);
            String[] dirs_root_update = Directory.GetDirectories(dirPath);
            // copy the files are in sub folder.
            foreach (String file_copy_path in files_root_update)
            {
                String filename = Path.GetFileName(file_copy_path);
                String filePathToCopyInsideAppDir = Path.Combine(dirPath_copy_to, filename);
                if (oldVersionDir != null && File.Exists(filePathToCopyInsideAppDir))
                {
                    Directory.CreateDirectory(Path.Combine(oldVersionDir, newDirpath));
                    File.Move(filePathToCopyInsideAppDir, Path.Combine(oldVersionDir, newDirpath, filename));
                }
                File.Copy(file_copy_path, filePathToCopyInsideAppDir, true);
            }
            foreach (String dirPath_loop in dirs_root_update)
            {
                // rootDir is passed on unchanged so that nested paths stay relative to the update
                // root and not to the current subfolder.
                CopyDirs(dirPath_loop, rootDir, oldVersionDir);
            }
        }
        internal static void RemoveDir(string path)
        {
            if (Directory.Exists(path))
            {
                try
                {
                    DirectoryInfo dir = new DirectoryInfo(path);
                    FileInfo[] files = dir.GetFiles();
                    foreach (FileInfo file in files)
                    {
                        file.Delete();
                    }
                    DirectoryInfo[] subDirs = dir.GetDirectories();
                    foreach (DirectoryInfo subDir in subDirs)
                    {
                        subDir.Delete(true);
                    }
                    // The non-recursive delete works only because the contents were removed above.
                    // Any exception is swallowed, which can leave a partly deleted tree.
                    Directory.Delete(path);
                }
                catch (Exception) { }
            }
        }
    }
}
