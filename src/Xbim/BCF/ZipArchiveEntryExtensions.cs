/*
 * Reads the Guid that names the folder holding a zip entry.
 */
using System;
using System.IO.Compression;

namespace Xbim.BCF
{
	public static class ZipArchiveEntryExtensions
	{
		public static Guid ExtractGuidFolderName(this ZipArchiveEntry entry)
		{
            Guid guidName;
			// Takes the 36 characters just before the last '/', the length of a Guid's default
			// string form; for "<guid>/markup.bcf" the slash is at index 36, so the slice covers
			// indices 0 to 35.
			if (Guid.TryParse(entry.FullName.Substring((entry.FullName.LastIndexOf('/') - Guid.Empty.ToString().Length), Guid.Empty.ToString().Length), out guidName))
			{
				return guidName;
			}
			else
			{
				throw new ArgumentException("Topic folder name must be a valid Guid");
			}
		}
	}
}
