/*
 * Loads work definitions from an XML file in the config folder into an in-memory tree. Work types
 * each hold one definition per material, and each definition holds textual parameters that may be
 * hidden. CreateFromWorkParams builds the tree once, and after that it is only searched. Each
 * lookup returns the first item with a matching short name or material, or null when none matches.
 */
using DentalDB.Base.WorkParameters.Model.Treatment.Parameters;
using DentalDB.DentalObjects.Model.Treatment.Parameters;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace DentalDB.Base.WorkParameters.DAO
{
    public class DAOFactory
    {
        public WorkTypeDAO WorkTypeDAO { get; private set; }

        /// <summary>Reads the work definitions file of that name in the config folder.</summary>
        public static DAOFactory CreateFromWorkParams(string workParamsInfo)
        {
            // The name is combined with ConfigDir as given, and a missing file or malformed XML
            // makes XDocument.Load throw.
            XElement root = XDocument.Load(Path.Combine(DentalConfig.Config.ApplicationSettings.ConfigDir, workParamsInfo)).Root;
            // Every level is materialized with ToList, so the XML is walked only here. A missing
            // ShortName or Material attribute becomes null, an absent Hidden reads as false, and
            // Hidden text that is not a boolean throws FormatException.
            return new DAOFactory
            {
                WorkTypeDAO = new WorkTypeDAO
                {
                    WorkTypes = root.Elements("WorkType").Select(w => new WorkType
                    {
                        ShortName = (string)w.Attribute("ShortName"),
                        WorkDefinitions = w.Elements("WorkDefinition").Select(d => new WorkDefinition
                        {
                            Material = (string)d.Attribute("Material"),
                            TextualParams = d.Elements("Parameter").Select(p => new TextualWorkTypeParameter
                            {
                                Hidden = (bool?)p.Attribute("Hidden") ?? false,
                                Parameter = TextualParameter.Read(p)
                            }).ToList()
                        }).ToList()
                    }).ToList()
                }
            };
        }
    }

    public class WorkTypeDAO
    {
        public List<WorkType> WorkTypes { get; set; }

        public WorkType GetItem(string shortName)
        {
            // Duplicate short names resolve to the first in the file; null when none matches.
            return WorkTypes.FirstOrDefault(w => w.ShortName == shortName);
        }
    }
}

namespace DentalDB.Base.WorkParameters.Model.Treatment.Parameters
{
    public class WorkType
    {
        public string ShortName { get; set; }

        public List<WorkDefinition> WorkDefinitions { get; set; }

        public WorkDefinition GetWorkDefinition(string material)
        {
            // Like GetItem, the first definition for the material wins, and a material without one
            // gives null.
            return WorkDefinitions.FirstOrDefault(d => d.Material == material);
        }
    }

    public class WorkDefinition
    {
        public string Material { get; set; }

        public List<TextualWorkTypeParameter> TextualParams { get; set; }

        public IEnumerable<TextualWorkTypeParameter> GetTextualParams(bool includeHidden)
        {
            // With includeHidden false, parameters marked Hidden are dropped; the result is lazy,
            // so it reflects the list at enumeration time.
            return TextualParams.Where(p => includeHidden || !p.Hidden);
        }

        public TextualWorkTypeParameter FindTextualParameter(string shortName)
        {
            // Compares against the wrapped parameter's ShortName, so Parameter must be set on
            // every entry.
            return TextualParams.FirstOrDefault(p => p.ShortName == shortName);
        }
    }

    public class TextualWorkTypeParameter
    {
        public bool Hidden { get; set; }

        public TextualParameter Parameter { get; set; }

        public string ShortName
        {
            get { return Parameter.ShortName; }
        }

        public TextualParameterValue FindValueById(string shortName)
        {
            // Searches only the parameter's top-level values, not those inside its dependents.
            return Parameter.Values.FirstOrDefault(v => v.ShortName == shortName);
        }

        public DentalObjects.Model.Treatment.Parameters.Dependent.DependentTextualParameter FindDependentParamById(string shortName)
        {
            // Searches only the dependents directly under the parameter; deeper ones sit inside
            // each dependent's ByParentValue entries.
            return Parameter.DependentParameterList.FirstOrDefault(p => p.ShortName == shortName);
        }
    }
}
