/*
 * Holds one Group and SubGroup pair as two settable text properties.
 */
namespace Smart.Dialogos
{
    public class Organización
    {
        public string Group { get; set; }
        public string SubGroup { get; set; }
    }
}
