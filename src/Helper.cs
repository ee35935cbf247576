/*
 * Extension helpers for tooth work data that find textual parameters with repeated dependent
 * strings, read the non-public Id of parameters through reflection, and flatten a
 * dependent-parameter tree into a list.
 */
namespace DepParamDuplicateCleanup
{
    using DentalDB.DataAccess.Model.Treatment;
    using DentalDB.DataAccess.Model.Treatment.Parameters;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;

    internal static class Helper
    {
        public static List<TextualToothWorkParameter> GetDuplicateDepParams(this ToothWork tw)
        {
            // Keeps parameters that hold any dependent string more than once.
            return tw.TextualParameters.Where(p => p.DependentParameterList.GroupBy(dp => dp.DependentParameterString).Any(g => g.Count() > 1)).ToList();
        }

        public static int GetDepParamId(this TextualDependentToothWorkParameter param)
        {
            // The lookup uses the instance's runtime type, so Id must be declared on that type
            // itself.
            var info = param.GetType().GetProperty("Id", BindingFlags.Instance | BindingFlags.NonPublic);
            return (int)info.GetValue(param);
        }

        public static int GetTextParamId(this AToothWorkParameter param)
        {
            // Looking up on the base type finds its non-public Id for any derived instance.
            var info = typeof(AToothWorkParameter).GetProperty("Id", BindingFlags.Instance | BindingFlags.NonPublic);
            return (int)info.GetValue(param);
        }

        public static List<TextualDependentToothWorkParameter> Flatten(this DependentToothParameterTree tree)
        {
            var list = new List<TextualDependentToothWorkParameter>();

            // The node goes before its descendants, so root A with children B (child C) and D
            // yields A, B, C, D.
            list.Add(tree.Node);
            list.AddRange(tree.Children.SelectMany(c => c.Flatten()));

            return list;
        }
    }
}
