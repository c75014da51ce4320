/*
 * Holds an entity label, name, elevation, import flag and action text. The constructor stores a
 * null elevation as 0.
 */
namespace Smart.Objetos
{
	public class IFCLevel
	{
		public int EntityLabel { get; set; }

		public string Name { get; set; }

		public double Elevation { get; set; }
		public bool Import { get; set; }

		public string Action { get; set; }

		public IFCLevel(int entityLabel, string name, double? elevation, bool import)
		{
			EntityLabel = entityLabel;
			Name = name;
			Elevation = elevation ?? 0;
			Import = import;
		}
	}
}
