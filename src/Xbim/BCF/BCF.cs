using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;

namespace Xbim.BCF
{
	/// <summary>
	/// A whole BCF file: bcf.version, project.bcfp and one folder per topic, named by the topic's
	/// Guid, holding markup.bcf, viewpoint.bcfv when the topic has a visualization, and its snapshots.
	/// </summary>
	public class BCF
	{
		public ProjectXMLFile Project { get; set; }
		public VersionXMLFile Version { get; set; }
		public List<Topic> Topics { get; set; }

		public BCF()
		{
			Topics = new List<Topic>();
		}

		/// <summary>
		/// Returns the zipped file, positioned at its start. A topic's entries are written together, as
		/// the reader groups consecutive entries of one folder into one topic. Snapshots keep only the
		/// file name of their key (keys read from a file are entry paths such as "guid/snapshot.png").
		/// Project and Version are left out when null.
		/// </summary>
		public Stream Serialize()
		{
			var result = new MemoryStream();
			using (var zip = new ZipArchive(result, ZipArchiveMode.Create, true))
			{
				if (Version != null)
					WriteXml(zip, "bcf.version", Version);
				if (Project != null)
					WriteXml(zip, "project.bcfp", Project);
				foreach (var topic in Topics)
				{
					string folder = topic.Markup.Topic.Guid.ToString();
					WriteXml(zip, folder + "/markup.bcf", topic.Markup);
					if (topic.Visualization != null)
						WriteXml(zip, folder + "/viewpoint.bcfv", topic.Visualization);
					foreach (var snapshot in topic.Snapshots)
					{
						using (var entry = zip.CreateEntry(folder + "/" + Path.GetFileName(snapshot.Key)).Open())
						{
							entry.Write(snapshot.Value, 0, snapshot.Value.Length);
						}
					}
				}
			}
			result.Position = 0;
			return result;
		}

		private static void WriteXml(ZipArchive zip, string entryName, object file)
		{
			// No xsi/xsd namespace declarations on the root.
			var namespaces = new XmlSerializerNamespaces();
			namespaces.Add("", "");
			using (var entry = zip.CreateEntry(entryName).Open())
			{
				new XmlSerializer(file.GetType()).Serialize(entry, file, namespaces);
			}
		}
	}
}
