using System.Xml.Serialization;

namespace Xbim.BCF
{
	/// <summary>
	/// The viewpoint.bcfv of a topic. The program neither reads nor fills its content: reading skips
	/// .bcfv entries, and BCF.Serialize writes one only for a topic whose Visualization is set.
	/// </summary>
	[XmlType("VisualizationInfo")]
	public class VisualizationXMLFile
	{
	}
}
