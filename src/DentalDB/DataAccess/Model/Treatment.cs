/*
 * Models a treatment job as persistent objects. A treatment holds tooth works, and each tooth work
 * holds parameters. Textual parameters carry a flat list of dependent rows, and each row's
 * dot-joined path gives its place in a hierarchy. GetDependentParametersAsTree rebuilds that
 * hierarchy by matching each row's path against the path of the level above it.
 */
using DentalDB.DataAccess.Model.Treatment.Parameters;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace DentalDB.DataAccess.Model.Treatment
{
    public class Treatment
    {
        private long Id { get; set; }

        public string DateString { get; set; }

        public string PracticeName { get; set; }

        public string PatientName { get; set; }

        /// <summary>The job's folder under DataStoragePath.</summary>
        private string ProjectName { get; set; }

        /// <summary>The work definitions file in the config folder.</summary>
        public string WorkParamsInfo { get; set; }

        public IList<ToothWork> ToothList { get; set; }

        public string GetProjectFullName()
        {
            // Combines the current DataStoragePath with the job folder, so /cad and job-1 give
            // /cad/job-1; an absolute ProjectName would replace the storage path.
            return Path.Combine(DentalConfig.Config.ApplicationSettings.DataStoragePath, ProjectName);
        }
    }

    public class ToothWork
    {
        private long Id { get; set; }

        public string WorkTypeString { get; set; }

        public string MaterialString { get; set; }

        private IList<AToothWorkParameter> Parameters { get; set; }

        public IEnumerable<TextualToothWorkParameter> TextualParameters
        {
            // Filters by runtime type, so other parameter kinds in the same list are skipped.
            get { return Parameters.OfType<TextualToothWorkParameter>(); }
        }
    }
}

namespace DentalDB.DataAccess.Model.Treatment.Parameters
{
    public abstract class AToothWorkParameter
    {
        private int Id { get; set; }

        public string ParameterString { get; set; }
    }

    public class TextualToothWorkParameter : AToothWorkParameter
    {
        public string TextParameter
        {
            get { return ParameterString; }
        }

        public string ValueString { get; set; }

        public IList<TextualDependentToothWorkParameter> DependentParameterList { get; set; }

        /// <summary>
        /// The dependents whose path has one part, each with the dependents one part deeper below
        /// it.
        /// </summary>
        public IEnumerable<DependentToothParameterTree> GetDependentParametersAsTree()
        {
            return GetDependentParametersBelow(null);
        }

        private List<DependentToothParameterTree> GetDependentParametersBelow(string path)
        {
            // A row belongs to a level when its path equals that level's path plus its own last
            // part, or, at the top, when its path is just its short name. For example, Depth,
            // Depth.Bevel and Extra.Sub yield Depth with Bevel below it; Extra.Sub fits no level
            // because there is no Extra row, so it is left out. Each match recurses on its own
            // path, so duplicate Depth rows each get the same children.
            return DependentParameterList.Where(p => p.DependentParameterString == (path == null ? p.ShortName : path + "." + p.ShortName))
                .Select(p => new DependentToothParameterTree { Node = p, Children = GetDependentParametersBelow(p.DependentParameterString) }).ToList();
        }
    }

    public class TextualDependentToothWorkParameter
    {
        private int Id { get; set; }

        public TextualToothWorkParameter ParentParameter { get; set; }

        /// <summary>The path of the dependent's short names, joined by '.'.</summary>
        public string DependentParameterString { get; set; }

        public string DependentParamValueString { get; set; }

        public string ShortName
        {
            // The last dot-separated part, as in Bevel for Depth.Bevel; a null path throws.
            get { return DependentParameterString.Split('.').Last(); }
        }
    }

    public class DependentToothParameterTree
    {
        public TextualDependentToothWorkParameter Node { get; set; }

        public List<DependentToothParameterTree> Children { get; set; }
    }
}
