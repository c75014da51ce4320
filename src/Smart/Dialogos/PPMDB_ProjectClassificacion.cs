/*
 * Plain data holder for a project classification: identifier, name, description, status, type,
 * group and subgroup, plus an IsNew flag, all settable.
 */
namespace Smart.Dialogos
{
    public class PPMDB_ProjectClassificacion
    {
        public bool IsNew { get; set; }
        public string ProjectID { get; set; }
        public string ProjectName { get; set; }
        public string Description { get; set; }
        public string Status { get; set; }
        public string Type { get; set; }
        public string Group { get; set; }
        public string SubGroup { get; set; }
    }
}
