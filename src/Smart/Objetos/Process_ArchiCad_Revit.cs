/*
 * Builds a flat list of ActivityNode objects linked into a tree from two kinds of files.
 * Procesar_ArchiCad reads an XML document whose first System element supplies the root node and
 * whose Items subtree is walked recursively, each item's ID, Name and Description becoming a child
 * of the node above it. Procesar_Revit reads tab-separated lines of id, name and level, hanging
 * each line under the latest line one level up. In both, a dictionary keyed by TempId catches
 * repeated ids, and the result carries no resources.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Xml;

namespace Smart.Objetos
{
    public class Process_ArchiCad_Revit
    {
        public static ArchiCadRevitLoadResult Procesar_ArchiCad(string arhivo)
        {
            // Shared with the recursive local function below; they hold only the current item's
            // values.
            string id_aux;
            string name_aux;
            string description_aux;

            List<ActivityNode> Activities = new List<ActivityNode>();
            Dictionary<string, ActivityNode> ActivitiesHash = new Dictionary<string, ActivityNode>();


            XmlDocument doc = new XmlDocument();
            doc.Load(arhivo);

            // Only the first System element is used and its children are read by position: 0 is
            // the root id, 1 and the three children of 2 form the name, 3 and 4 the description.
            // Children "K", "E" and ("a","b","c") give the name "K EditionVersion E (a-b-c)".
            XmlNodeList system = doc.GetElementsByTagName("System");
            string borderKey = system[0].ChildNodes[0].InnerText;
            string tempName =
                borderKey +
                " EditionVersion "
                + (system[0].ChildNodes[1].InnerText != null ? system[0].ChildNodes[1].InnerText : "")
                + " ("
                + (system[0].ChildNodes[2].ChildNodes[0].InnerText != null ? system[0].ChildNodes[2].ChildNodes[0].InnerText : "")
                + "-"
                + (system[0].ChildNodes[2].ChildNodes[1].InnerText != null ? system[0].ChildNodes[2].ChildNodes[1].InnerText : "")
                + "-"
                + (system[0].ChildNodes[2].ChildNodes[2].InnerText != null ? system[0].ChildNodes[2].ChildNodes[2].InnerText : "")
                + ")";

            string tempDescription = "";
            if (system[0].ChildNodes[3].InnerText != null)
            {
                tempDescription = system[0].ChildNodes[3].InnerText;
            }
            // Appends the source after the description, giving "D Source S".
            if (system[0].ChildNodes[4].InnerText != null)
            {
                tempDescription = tempDescription + " Source " + system[0].ChildNodes[4].InnerText;
            }
            ActivityNode padre = new ActivityNode()
            {
                TempId = borderKey,
                Name = tempName,
                Description = tempDescription
            };
            Activities.Add(padre);
            ActivitiesHash.Add(padre.TempId, padre);

            //-----------------------------------
            int line = 11;//varible para saber en que linea va el archivo que se esta leyendo
            // Each child of nodeP is an item with ID, Name, Description and an optional Children
            // element. The line counter grows by 6 per item from 11 and only feeds the empty-ID
            // error. A missing ID, Name or Description element makes SelectSingleNode return null
            // and the InnerText access throw.
            void AñadeHijos(XmlNode nodeP, ActivityNode Parent)
            {
                if (nodeP == null)
                {
                    return;
                }
                foreach (XmlNode nodo in nodeP.ChildNodes)
                {

                    line += 6; //variable usada paara saber en que linea esta la lectura del archivo en caso de error

                    id_aux = nodo.SelectSingleNode("ID").InnerText ?? "";
                    if (id_aux == "")
                    {
                        throw new Exception("Error in line " + line + "\nThe ID is null");
                    }
                    name_aux = nodo.SelectSingleNode("Name").InnerText ?? "";
                    description_aux = nodo.SelectSingleNode("Description").InnerText ?? "";
                    // An empty name falls back to the description text.
                    if (name_aux == ""|| name_aux==null)//caso en que el Name estaba vacio o es null y se pone como nombre de la actividad la descripcion
                    {
                        name_aux = description_aux;                        
                    }

                    ActivityNode la = new ActivityNode()
                    {
                        TempId = id_aux,
                        Name = name_aux,
                        Description = description_aux,
                    }; //Aqui se evalua si se repite o no el id
                    // A repeated ID is kept out of the tree and the list, yet its Children are
                    // still walked with this unlisted node as their parent.
                    if (!ActivitiesHash.ContainsKey(la.TempId))
                    {
                        Parent.AddChildren(la);
                        Activities.Add(la);
                        ActivitiesHash.Add(la.TempId, la);
                    }

                    AñadeHijos(nodo.SelectSingleNode("Children"), la);
                }
            }
            // Items directly under System form the top level below the root.
            AñadeHijos(system[0].SelectSingleNode("Items"), padre);

            return new ArchiCadRevitLoadResult
            {
                Activities = Activities,
                Resources = null
            };
        }

        /// <summary>
        /// Proccess a plain tab separated values file with the ascendent structure
        /// </summary>
        /// <param name="archivo"></param>
        /// <returns></returns>
        public static ArchiCadRevitLoadResult Procesar_Revit(string archivo)
        {
            List<ActivityNode> Activities = new List<ActivityNode>();
            Dictionary<string, ActivityNode> ActivitiesHash = new Dictionary<string, ActivityNode>();
            // The reader is disposed in the finally block, including on the early return for an
            // empty id.
            System.IO.StreamReader file = new System.IO.StreamReader(archivo, System.Text.Encoding.Default);

            // Maps a level number to the last node read at that level; level 0 holds the root
            // named after the file.
            Dictionary<int, ActivityNode> structure = new Dictionary<int, ActivityNode>();
            ActivityNode Proy = new ActivityNode()
            {
                TempId = System.IO.Path.GetFileNameWithoutExtension(archivo),
                Name = System.IO.Path.GetFileNameWithoutExtension(archivo)
            };
            Activities.Add(Proy);
            ActivitiesHash.Add(Proy.TempId, Proy);

            int Level = 0;
            structure.Add(Level, Proy);

            int counter = 0;
            ActivityNode lasted = new ActivityNode();
            try
            {
                // Trace: "A\tX\t1" goes under the root, "A1\tY\t2" under A, and a later "B\tZ\t1"
                // replaces A at level 1 and goes under the root. A level with no earlier line one
                // level up, such as 0, makes structure[Level - 1] throw.
                while (file.Peek() >= 0)
                {
                    counter++;
                    string[] cadena = file.ReadLine().Split('\t');
                    string idTemp = cadena[0];
                    // An empty id stops the import with a message box and returns null Activities,
                    // which callers must check for.
                    if (idTemp == null || idTemp == "")
                    {
                        MessageBox.Show("Error reading the Revit AssemblyCodes File in line " + counter + "\nThe ID can't be null.", "File Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        return new ArchiCadRevitLoadResult
                        {
                            Activities = null,
                            Resources = null
                        };
                    }
                    string NameTemp = cadena[1];
                    Level = int.Parse(cadena[2]);
                    ActivityNode act = new ActivityNode()

                    {
                        TempId = idTemp,
                        Name = NameTemp
                    };
                    // Set only after the level parses, so a failing line reports the previous
                    // line's id.
                    lasted = act;
                    if (!structure.ContainsKey(Level))
                    {
                        structure.Add(Level, act);
                    }
                    else
                    {
                        structure[Level] = act;
                    }
                    Activities.Add(act);
                    // A repeated id makes Add throw; the catch turns it into an error naming the
                    // line.
                    ActivitiesHash.Add(act.TempId, act);
                    ActivityNode actPadre = new ActivityNode();

                    structure[Level - 1].AddChildren(act);

                }
            }
            catch (Exception ex)
            {
                // Keeps only the inner message, adding the 1-based line count and last id.
                throw new Exception("Something has gone wrong in line " + counter + " / " + lasted.TempId + "\n" + ex.Message);
            }
            finally
            {
                file.Dispose();
            }

            ArchiCadRevitLoadResult res = new ArchiCadRevitLoadResult
            {
                Activities = Activities,
                Resources = null
            };

            return res;
        }
    }
}
