/*
 * Groups one BCF topic's markup, visualization and named snapshot images; Snapshots starts as an
 * empty list, while Markup and Visualization start null.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.Xml.Schema;
using Newtonsoft.Json;
using System.IO.Compression;

namespace Xbim.BCF
{
  public class Topic
  {
     public MarkupXMLFile Markup { get; set; }
     public VisualizationXMLFile Visualization { get; set; }
     public List<KeyValuePair<string, byte[]>> Snapshots;

		public Topic() {
		Snapshots = new List<KeyValuePair<string, byte[]>>();
        }
    }
}
