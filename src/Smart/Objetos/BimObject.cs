/*
 * Models one node in a tree of model objects. Each node holds descriptive properties, a link to
 * its Xbim view model and a list of children. Visible is a mirrored view of the nullable Hidden
 * flag. SearchByEntity walks such trees depth-first to find the node whose view model wraps a
 * given persistent entity.
 */
using Xbim.Common;
using Xbim.Ifc;
using Xbim.Ifc.ViewModels;
using Xbim.IO;

namespace Smart.Objetos
{
	public sealed class BimObject
    {
        public BimObject This
        {
            get { return this; }
        }
        public int IDPlacment { get; set; }
        public int ParentPlacement { get; set; }

        public bool? Hidden { get; set; } = false;

        /// <summary>
        //Devolve ou ajusta a visibilidade de um objeto.
        /// </summary>
        public bool? Visible
        {
            // Nullable negation: when Hidden is null, Visible is null too. Setting Visible to null
            // sets Hidden to null. Hidden starts false, so Visible starts true.
            get
            {
                return !Hidden;
            }
            set
            {
                Hidden = !value;
            }
        }
        public string ID { get; set; }
        public string Tag { get; set; }
        public string Level { get; set; }
        public IXbimViewModel xBimModelView;
        public BimObject ParentObject;
		public string ModelId;
        public string GlobalId { get; set; }
        public int QuantityCount { get; set; }
        public string Category { get; set; }
        public string PLevel { get; set; }
        public string AssemblyCode_Con_Marca { get; set; }
        public System.Collections.Generic.List<string> ListaAssemblyCodes { get; set; }

        /// <summary>
        /// Referência da classificação.
        /// </summary>
        public BimClassificationReference BimClassificationReference { get; set; }

        public double Area { get; set; }
        public string Keynote { get; set; }
        public string OmniclassCode { get; set; }

        public string Family { get; set; }

        public string TypeMark { get; set; }
        public string Mark { get; set; }

        //Propriedades que podem ser alfanuméricas
        public System.Collections.Generic.List<string> Material { get; set; } = new System.Collections.Generic.List<string>();
                                
        //Propriedades que podem ser alfanuméricas
        public System.Collections.Generic.List<string> Phase { get; set; } = new System.Collections.Generic.List<string>();

        /// <summary>
        /// True whenever Childrens has at least one entry.
        /// </summary>
        public bool IsFinal
        {
            get { return Childrens.Count > 0 ? true : false; }
        }
        public System.Collections.Generic.List<BimObject> Childrens = new System.Collections.Generic.List<BimObject>();

        /// <summary>
        /// Appends without checking for duplicates, so the same child can be listed twice.
        /// </summary>
        public void AddChildren(BimObject BimObject)
        {
            Childrens.Add(BimObject);
        }
		/// <summary>
		/// Pre-order depth-first search. Each node is tested, then its whole subtree, before its
		/// next sibling, and the loop stops as soon as result is non-null. For example, with objs =
		/// [A(children [B])] and entity matching B, A fails, recursion into A's children finds B,
		/// and both loops end. Returns null when nothing matches. The entity is compared with ==,
		/// which is reference identity for an interface. If entity is null, the first node without
		/// a view model, or whose Entity is null, matches.
		/// </summary>
		public static BimObject SearchByEntity(System.Collections.Generic.List<BimObject> objs, IPersistEntity entity)
		{
			BimObject result = null;
			for (int i = 0, l = objs.Count; i < l && result == null; i++)
			{
				if (objs[i].xBimModelView?.Entity == entity)
				{
					result = objs[i];
				}
				else
				{
					result = SearchByEntity(objs[i].Childrens, entity);
				}
			}
			return result;
		}


        /// <summary>
        /// Returns Level, which may be null.
        /// </summary>
        public override string ToString()
        {
            return Level;
        }
    }
}
