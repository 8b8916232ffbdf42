/*
 * File-system helpers that create, empty, copy, move and delete directories and files while
 * tolerating paths that are already absent. Existence checks come first and the not-found
 * exceptions that can still follow are caught, so a path removed in between yields false or
 * nothing rather than an error. Moving across drives is built from CopyDirectory followed by
 * DeleteDirectoryIfExists.
 */
using System;
using System.IO;
using System.Linq;


namespace Calmezo.Connector.IO
{
	public static class IOHelper
	{
		public static string GetTempPath(params string[] dirNames)
		{
			var baseDir = Path.GetTempPath();

			// GetTempPath("a", "b") returns the system temp path joined with a and b; no names
			// return the temp path itself.
			if (dirNames.IsNull() || dirNames.Length < 1)
			{
				return baseDir;
			}

			var relativeDir = Path.Combine(dirNames);
			return Path.Combine(baseDir, relativeDir);
		}

		public static void EnsureEmptyDirectory(string dirPath)
		{
			// The directory itself is kept or created; only its children are deleted.
			EnsureExistingDirectory(dirPath);

			var subDirs = Directory.GetDirectories(dirPath);
			var subFiles = Directory.GetFiles(dirPath);

			// sub dirs
			foreach (var subDir in subDirs)
			{
				DeleteDirectoryIfExists(subDir);
			}

			// sub files
			foreach (var subFile in subFiles)
			{
				DeleteFileIfExists(subFile);
			}
		}

		public static void EnsureExistingDirectory(string dirPath)
		{
			if (Directory.Exists(dirPath))
			{
				return;
			}

			try
			{
				// race condition?

				Directory.CreateDirectory(dirPath);
			}
			catch
			{
				// If creation failed yet the directory now exists, another party created it
				// meanwhile, which counts as success; otherwise the original error is rethrown.
				if (Directory.Exists(dirPath))
				{
					return;
				}

				throw;
			}
		}

		/// <summary>
		/// True only when the directory existed, had no entries and was deleted.
		/// </summary>
		public static bool DeleteDirectoryIfEmpty(string dirPath)
		{
			if (Directory.Exists(dirPath) && IsDirectoryEmpty(dirPath))
			{
				return DeleteDirectoryIfExists(dirPath);
			}

			return false;
		}

		public static bool DeleteDirectoryIfExists(string dirPath)
		{
			if (Directory.Exists(dirPath))
			{
				try
				{
					Directory.Delete(dirPath, recursive: true);
					
					return true;
				}
				catch (DirectoryNotFoundException)
				{
					// The directory vanished between the check and the delete; other errors still
					// propagate.
					return false;
				}
			}

			return false;
		}

		public static void DeleteFileIfExists(this string filePath)
		{
			if (!File.Exists(filePath))
			{
				return;
			}

			try
			{
				File.Delete(filePath);
			}
			catch (FileNotFoundException)
			{
				// hey, we tryied...
			}
		}

		public static void EnsureDirectoryForFile(string filePath)
		{
			EnsureExistingDirectory(Path.GetDirectoryName(filePath));
		}

		public static string RemoveInvalidFileNameCharacters(string fileName)
		{
			Check.ThrowIfArgIsNull(fileName, "fileName");

			var invalidChars = Path.GetInvalidFileNameChars();

			// Invalid characters are dropped, not replaced: "a/b" becomes "ab".
			return new string(
				fileName
				.Where(c => !invalidChars.Contains(c))
				.ToArray());
		}

		public static long? GetFileSize(string filePath)
		{
			try
			{
				// Checking the existence of the file actually makes tihs method prone to file exceptions
				// ... It would be better to just try to get the file information and catch any following exceptions

				var fileInfo = new System.IO.FileInfo(filePath);

				return fileInfo.Length;
			}
			catch
			{
				// FileInfo.Length throws when the file is missing; that case returns null, while
				// any other failure is rethrown.
				if (! File.Exists(filePath))
				{
					return default(long?);
				}

				throw;
			}
		}

		public static bool IsDirectoryEmpty(string dirPath)
		{
			// Enumerating with Any stops at the first entry instead of listing the whole
			// directory.
			if (Directory.EnumerateDirectories(dirPath).Any())
			{
				return false;
			}

			if (Directory.EnumerateFiles(dirPath).Any())
			{
				return false;
			}

			return true;
		}

		public static void MoveDirectory(string sourcePath, string targetPath)
		{
			var sourceDriveRoot = Path.GetPathRoot(sourcePath);
			var targetDriveRoot = Path.GetPathRoot(targetPath);

			// Directory.Move cannot cross volumes, hence the copy-then-delete path when the path
			// roots differ as strings.
			if (sourceDriveRoot == targetDriveRoot)
			{
				// -> same drive

				Directory.Move(sourcePath, targetPath);
				return;
			}

			// -> different drives

			CopyDirectory(sourcePath, targetPath);
			DeleteDirectoryIfExists(sourcePath);
		}

		public static void CopyDirectory(string sourcePath, string targetPath)
		{
			EnsureExistingDirectory(targetPath);

			var subFiles = Directory.GetFiles(sourcePath);
			var subDirs = Directory.GetDirectories(sourcePath);

			// sub files
			foreach (var subFilePath in subFiles)
			{
				var subFileName = Path.GetFileName(subFilePath);
				var subNewFilePath = Path.Combine(targetPath, subFileName);
				File.Copy(subFilePath, subNewFilePath, overwrite: true);
			}

			// sub dirs
			foreach (var subDirPath in subDirs)
			{
				var subDirName = Path.GetFileName(subDirPath);
				var subSourceDirPath = Path.Combine(sourcePath, subDirName);
				var subNewDirPath = Path.Combine(targetPath, subDirName);
				CopyDirectory(subSourceDirPath, subNewDirPath);
			}
		}
	}
}
