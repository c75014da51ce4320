/*
 * Plain data holder pairing an entity label with classification reference names, code and edition.
 */
namespace Smart.Objetos
{
	public sealed class BimClassificationReference
	{
		public int EntityLabel { get; set; }

		public string Name { get; set; }
		public string SystemCode { get; set; }

		public string ClassificationName { get; set; }
		public string ClassificationEdition { get; set; }
	}
}
