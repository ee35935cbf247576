using DentalDB.DentalObjects.Model.Treatment.Parameters.Dependent;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace DentalDB.DentalObjects.Model.Treatment.Parameters
{
    public class TextualParameterValue
    {
        public string ShortName { get; set; }
    }

    /// <summary>A parameter's values and the dependents below it.</summary>
    public class TextualParameter
    {
        public string ShortName { get; set; }

        public List<TextualParameterValue> Values { get; set; }

        public List<DependentTextualParameter> DependentParameterList { get; set; }

        /// <summary>
        /// Reads a Parameter element, or the For element of a dependent: its Value elements and its
        /// Dependent elements, each with one For element per value of its parent.
        /// </summary>
        public static TextualParameter Read(XElement element)
        {
            return new TextualParameter
            {
                ShortName = (string)element.Attribute("ShortName"),
                Values = element.Elements("Value").Select(v => new TextualParameterValue { ShortName = (string)v.Attribute("ShortName") }).ToList(),
                DependentParameterList = element.Elements("Dependent").Select(d => new DependentTextualParameter
                {
                    ShortName = (string)d.Attribute("ShortName"),
                    ByParentValue = d.Elements("For").ToDictionary(f => (string)f.Attribute("Value"), Read)
                }).ToList()
            };
        }
    }
}

namespace DentalDB.DentalObjects.Model.Treatment.Parameters.Dependent
{
    public class DependentTextualParameter
    {
        public string ShortName { get; set; }

        /// <summary>For each value of the parent, the values this may take and the dependents below it.</summary>
        public Dictionary<string, TextualParameter> ByParentValue { get; set; }

        public IEnumerable<TextualParameterValue> GetDependentValuesFromObject(object parentValue)
        {
            TextualParameter allowed = FindByParentValue(parentValue);
            return allowed == null ? Enumerable.Empty<TextualParameterValue>() : allowed.Values;
        }

        public IEnumerable<DependentTextualParameter> GetDependentParametersFromObject(object parentValue)
        {
            TextualParameter allowed = FindByParentValue(parentValue);
            return allowed == null ? Enumerable.Empty<DependentTextualParameter>() : allowed.DependentParameterList;
        }

        private TextualParameter FindByParentValue(object parentValue)
        {
            TextualParameter allowed = null;
            TextualParameterValue value = parentValue as TextualParameterValue;
            if (value != null)
            {
                ByParentValue.TryGetValue(value.ShortName, out allowed);
            }
            return allowed;
        }
    }
}
