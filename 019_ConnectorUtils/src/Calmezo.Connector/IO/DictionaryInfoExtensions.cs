using System;
using System.IO;

namespace Calmezo.Connector.IO
{
	public static class DictionaryInfoExtensions
	{
		public static bool Contains(this DirectoryInfo self, FileSystemInfo item)
		{
			if (self == null || item == null)
			{
				return false;
			}

			// Full paths resolve relative segments such as "..", so the length and prefix checks
			// compare real locations.
			var selfPath = Path.GetFullPath(self.FullName);
			var itemPath = Path.GetFullPath(item.FullName);

			// 1) Item should be deeper than self
			{
				var selfLength = selfPath.Length;
				var itemLength = itemPath.Length;

				// Equal paths give false, so a directory does not contain itself.
				if (!(selfLength < itemLength))
				{
					return false;
				}
			}

			// 2) Item should start with self path
			{
				// A prefix match alone also accepts siblings, e.g. "C:\data2" for "C:\data", hence
				// step 3.
				if (! itemPath.StartsWith(selfPath, StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}
			}

			// 3) Item is either directly in self or in one of its subdirectories

			{
				var itemDirName = Path.GetDirectoryName(itemPath);

				var isSelf = string.Compare(itemDirName, selfPath, StringComparison.InvariantCultureIgnoreCase) == 0;
				if (isSelf)
				{
					return true;
				}

				// Each recursion moves up one parent and gets shorter, so step 1 ends it once the
				// parent is no deeper than self.
				var itemDirInfo = new DirectoryInfo(itemDirName);
				
				var isContainedByParent =
					/////////////////////
					self.Contains(itemDirInfo);

				return isContainedByParent;
			}
		}
	}
}
