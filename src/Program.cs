/*
 * Finds treatments whose textual tooth-work parameters hold more than one dependent parameter with
 * the same string. After three confirmations, it deletes the surplus rows and any dependent rows
 * the current work definition no longer allows. Settings are loaded first, and then a read-only
 * SQL query collects the affected treatment ids with its session closed again. The ids are listed
 * on the console and in a log file. Each treatment is then reloaded, its removable rows are
 * gathered in two passes, a restore script of INSERT statements is written, and the rows are
 * deleted in a transaction of its own. The process uses HibernateUtil.Instance sessions strictly
 * open-use-close, so a failed treatment is rolled back and the loop moves on to the next.
 */
using DentalConfig;
using DentalConfig.Utils;
using DentalDB;
using DentalDB.Config;
using DentalDB.DataAccess;
using DentalDB.DataAccess.DAO;
using DentalDB.DataAccess.Model.Treatment;
using DentalDB.DataAccess.Model.Treatment.Parameters;
using DentalDB.DentalObjects.Model.Treatment.Parameters.Dependent;
using NHibernate;
using NHibernate.Transform;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Globalization;
using System.IO;

namespace DepParamDuplicateCleanup
{
    class Program
    {
        /// <summary>
        /// Every failure path returns early, and most of them wait on Console.Read first so the
        /// console stays open to show the message.
        /// </summary>
        static void Main(string[] args)
        {
            // settingsFile holds the path of the file being loaded, so the error message names which
            // of the two settings files failed.
            string settingsFile = "";
            try
            {

                // The defaults are loaded before settings-db.xml into the same settings object, so
                // the second file updates what the first set. The assignment inside the argument
                // records the path before each call, so a throw reports the right file.
                ApplicationSettings.LoadOrUpdateApplicationSettings(settingsFile = Config.ApplicationSettings.ConfigDir + "\\defaultsettings-db.xml", Config.ApplicationSettings, "DentalDB");
                ApplicationSettings.LoadOrUpdateApplicationSettings(settingsFile = Config.ApplicationSettings.ConfigDir + "\\settings-db.xml", Config.ApplicationSettings, "DentalDB");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error Loading File: \"" + settingsFile + "\"\n\n" + ex.ToString());
                return;
            }
            try
            {
                // User settings are loaded last, on top of both files. Any exception ends the run
                // with a fixed message and no exception details.
                ApplicationSettings.LoadOrUpdateApplicationSettings(Config.ApplicationSettings.UserSettingsFileFullName, Config.ApplicationSettings, "DentalDB");
            }
            catch
            {
                Console.WriteLine("The file containing user settings configured via settings window is corrupted.");
                return;
            }

            // This runs only when no settings file supplied SQL settings. Defaults are then built
            // under AppDir\db\, or under DataStoragePath when UserCADDataDirAsDBLocation is set.
            if (Config.ApplicationSettings.SQLSettings == null)
            {
                if (!Config.ApplicationSettings.UserCADDataDirAsDBLocation)
                {
                    Config.ApplicationSettings.SQLSettings = SQLSettings.CreateDefaultSettings(Config.ApplicationSettings.AppDir + "\\db\\");
                }
                else
                {
                    Config.ApplicationSettings.SQLSettings = SQLSettings.CreateDefaultSettings(Config.ApplicationSettings.DataStoragePath);
                }
            }

            // The user must type this phrase back, compared ignoring case, before anything is
            // deleted.
            string backupConfirmationText = "Backup created, continue cleanup";


            Console.WriteLine("Copyright @ 2017 by welnodor GmbH");
            Console.WriteLine("This tool fixes an issue in the database, where dependentparameterduplicateadd error message is displayed");
            Console.WriteLine();
            // The SQLite branch needs a DataSourceString and a driver class whose name contains
            // "sqlite" in any case. A relative path is resolved against AppDir, and if that
            // resolution throws, the configured path is checked as it stands.
            if (!String.IsNullOrEmpty(Config.ApplicationSettings.SQLSettings.DataSourceString) && Config.ApplicationSettings.SQLSettings.DriverClass.ToLowerInvariant().Contains("sqlite"))
            {
                string path = Config.ApplicationSettings.SQLSettings.DataSourceString;
                try
                {

                    if (!Path.IsPathRooted(path))
                    {
                        path = Path.GetFullPath(Path.Combine(Config.ApplicationSettings.AppDir, path));
                    }
                }
                catch (Exception)
                {

                }
                Console.WriteLine("Database location:" + path);
                // A missing database file ends the run before any session is opened.
                if (!File.Exists(path))
                {
                    Console.WriteLine("Could not find sqlite file");
                    Console.Read();
                    return;
                }
            }
            else if (!String.IsNullOrEmpty(Config.ApplicationSettings.SQLSettings.ConnectionString))
            {
                string connectionString = Config.ApplicationSettings.SQLSettings.ConnectionString;
                string[] parts = connectionString.Split(';');
                // Segments that begin with "pass" or "pwd", after trimming and in any case, are
                // dropped from the echo. For example, "Server=x;Pwd=y" prints as "Server=x".
                Console.WriteLine("Connection string:" + string.Join(";", parts.Where(s => !s.Trim().ToLowerInvariant().StartsWith("pass") && !s.Trim().ToLowerInvariant().StartsWith("pwd"))));
            }
            ISession session = null;
            try
            {
                session = HibernateUtil.Instance.GetSession();

            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to establish database connection:");
                // If HibernateUtil never initialized, its LastError explains why, so it is shown
                // instead of the exception.
                if (!HibernateUtil.Instance.IsInitialized)
                    Console.WriteLine(HibernateUtil.Instance.LastError);
                else
                    Console.WriteLine(ex.GetExceptionMessageIncludingInnerExceptions());

                Console.Read();
                return;
            }
            ITransaction tx = null;
            IList<long> treatmentsIdForCleanup = new List<long>();
            try
            {
                tx = session.BeginTransaction();

                // The query joins each treatment to its tooth works, their textual parameters and
                // those parameters' dependent rows. It groups the rows by parent parameter id and
                // dependent string, and HAVING count(1)>1 keeps only groups where a string
                // repeats. distinct lists a treatment once even when several groups belong to it.
                IQuery fixedTreatmentQuery = session.CreateSQLQuery(@"SELECT distinct(t.treatment_id) 
                                      FROM Treatment t, ToothWork tw, ToothWorkParameters twp,  TextualToothWorkParameter ttwp, DependentToothWorkParameters dtwp 
                                      WHERE t.treatment_id=tw.treatment_id AND twp.toothWork_id=tw.id AND twp.id=ttwp.id AND dtwp.parent_param_id=twp.id 
                                      GROUP BY dtwp.parent_param_id, dtwp.dep_param_string 
                                      HAVING count(1)>1");
                // The ids are read as long; the cleanup loop later narrows them to int.
                treatmentsIdForCleanup = fixedTreatmentQuery.List<long>();
                // Read only. Committing here only ends the transaction, and the session is closed
                // in finally before the cleanup questions.
                tx.Commit();

            }
            catch (Exception ex)
            {
                // A failing rollback is swallowed so the original error is what gets printed.
                if (tx != null)
                {
                    try
                    {
                        tx.Rollback();
                    }
                    catch
                    {
                    }
                }
                Console.WriteLine(ex.GetExceptionMessageIncludingInnerExceptions());
                Console.Read();
                return;
            }
            finally
            {
                if (session != null)
                {
                    try
                    {
                        // Closing happens before any prompt, so no connection stays open while the
                        // tool waits for user input.
                        HibernateUtil.Instance.CloseSession();
                    }
                    catch
                    {
                    }
                }
            }

            // An empty result ends the run without asking anything.
            if (treatmentsIdForCleanup.Count == 0)
            {
                Console.WriteLine("No issues detected");
                Console.Read();
                return;
            }
            DentalDB.DataAccess.Model.Treatment.Treatment item = null;
            // Logs and restore scripts go to DentalDB\treatmentcleanup under the roaming
            // application data folder.
            string cleanupLogfolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"DentalDB\treatmentcleanup");
            Console.WriteLine("Affected jobs");
            StringBuilder sb = new StringBuilder();
            // Each treatment is loaded through DAOFactory.TreatmentDAO for display only. The same
            // text is printed and then written to the log file.
            foreach (var id in treatmentsIdForCleanup)
            {
                item = DAOFactory.TreatmentDAO.GetItem(id);
                sb.AppendLine(string.Format("ID:{0}, Date: '{1}', Client: '{2}', Patient '{3}', Location: '{4}'", id, item.DateString, item.PracticeName, item.PatientName, item.GetProjectFullName()));
            }
            Console.WriteLine(sb.ToString());
            try
            {
                if (!System.IO.Directory.Exists(cleanupLogfolder))
                {
                    System.IO.Directory.CreateDirectory(cleanupLogfolder);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("error creating:" + cleanupLogfolder);
                Console.WriteLine(ex.GetExceptionMessageIncludingInnerExceptions());
                Console.Read();
                return;
            }
            // The log name carries a UTC timestamp in yyyyMMddHHmmss form, so repeated runs in
            // different seconds do not overwrite each other.
            string cleanupLog = Path.Combine(cleanupLogfolder, string.Format("treatmentcleanup-t-{0}.log", DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
            File.WriteAllText(cleanupLog, sb.ToString());
            // Three gates follow: "Y", the backup phrase, then "Y" again. Any other answer ends
            // the run with nothing changed.
            Console.WriteLine("Do you want to cleanup the database? [Y/N]");
            string input = Console.ReadLine();
            if (!string.Equals(input, "Y", StringComparison.InvariantCultureIgnoreCase))
            {
                Console.Read();
                return;
            }
            Console.WriteLine("WARNING! Please make sure to create a backup of existing database before running this tool");
            Console.WriteLine();
            Console.WriteLine(string.Format("Please enter the \"{0}\" to continue.", backupConfirmationText));
            input = Console.ReadLine();
            if (!string.Equals(backupConfirmationText, input, StringComparison.InvariantCultureIgnoreCase))
            {
                Console.Read();
                return;
            }

            Console.WriteLine("Are you really want to cleanup the data? [Y/N]");
            input = Console.ReadLine();
            if (!string.Equals(input, "Y", StringComparison.InvariantCultureIgnoreCase))
            {
                return;
            }
            var textualDependDAO = new TextualDependentToothWorkParameterDAO();
            foreach (long idLong in treatmentsIdForCleanup)
            {
                // The int form of the id is used for loading, for the script file name and in
                // messages.
                int id = (int)idLong;
                item = DAOFactory.TreatmentDAO.GetItem(id);
                // Work types are resolved through a DAO factory built from this treatment's own
                // WorkParamsInfo, not a shared one.
                var daoFactory = DentalDB.Base.WorkParameters.DAO.DAOFactory.CreateFromWorkParams(item.WorkParamsInfo);

                // This list gathers every row to delete for the treatment from two passes:
                // repeated strings first, then rows the work definition does not allow.
                List<TextualDependentToothWorkParameter> depListForDeletion = new List<TextualDependentToothWorkParameter>();
                foreach (ToothWork tooth in item.ToothList)
                {
                    // Teeth whose textual parameters have no repeated dependent strings are
                    // skipped in this pass.
                    var conflicts = Helper.GetDuplicateDepParams(tooth);
                    if (conflicts.Count == 0)
                        continue;
                    var workdef = daoFactory.WorkTypeDAO.GetItem(tooth.WorkTypeString).GetWorkDefinition(tooth.MaterialString);
                    var availableParams = workdef.GetTextualParams(false);
                    foreach (TextualToothWorkParameter dup in conflicts)
                    {
                        // The definition entry is matched by ShortName against the tooth
                        // parameter's ParameterString. When no entry matches, that parameter's
                        // duplicates are left untouched.
                        var textParam = availableParams.FirstOrDefault(p => p.ShortName == dup.ParameterString);
                        if (textParam == null)
                            continue;
                        // Self-join of the dependent list on DependentParameterString: for each
                        // pair with the same string, the entry with the smaller id is kept as a
                        // deletion candidate. With ids 5, 9 and 12 sharing one string, pairs
                        // (5,9), (5,12) and (9,12) give 5, 5 and 9; Distinct keeps each once, so
                        // 5 and 9 go and 12 survives.
                        var list=dup.DependentParameterList.Join(dup.DependentParameterList, dupes => dupes.DependentParameterString, fullTable => fullTable.DependentParameterString, (dupes, fullTable) => new {
                            dupes = dupes,
                            fullTable = fullTable
                        }).Where(c=>Helper.GetDepParamId(c.dupes)<Helper.GetDepParamId(c.fullTable)).Select(c=>c.dupes).Distinct().ToList();
                        // Removing from the collection before deleting keeps the in-memory parent
                        // from still holding the rows that are deleted below.
                        list.ForEach(i => dup.DependentParameterList.Remove(i));
                        // The rows are gathered here and deleted later in the write transaction.
                        depListForDeletion.AddRange(list);
                    }
                }

                // The second pass covers every tooth, including those without duplicates. It runs
                // after the first pass has removed the duplicates from each
                // DependentParameterList.
                foreach(ToothWork tooth in item.ToothList)
                {
                    var workdef = daoFactory.WorkTypeDAO.GetItem(tooth.WorkTypeString).GetWorkDefinition(tooth.MaterialString);
                    var availableParams = workdef.GetTextualParams(false);
                    foreach (var activeParam in tooth.TextualParameters)
                    {
                        // Each active textual parameter is checked against its definition, and
                        // whatever no longer fits is added to the same deletion list.
                        var depParams=UpdateTextualDependentParameter(workdef.FindTextualParameter(activeParam.TextParameter),activeParam);
                        depListForDeletion.AddRange(depParams);
                    }
                }

                // A fresh session per treatment keeps each treatment's deletes in a separate
                // transaction.
                session = HibernateUtil.Instance.GetSession();
                StringBuilder queries = new StringBuilder();
                try
                {
                    tx = session.BeginTransaction();

                    foreach (var depParam in depListForDeletion)
                    {
                        // The restore script takes the ids before Delete and doubles the quotes
                        // inside the string values.
                        queries.AppendFormat("INSERT INTO DependentToothWorkParameters VALUES ({0}, {1}, '{2}', '{3}');\r\n", Helper.GetDepParamId(depParam), Helper.GetTextParamId(depParam.ParentParameter), depParam.DependentParameterString.Replace("'", "''"), depParam.DependentParamValueString.Replace("'", "''"));
                        session.Delete(depParam);
                    }
                    // The folder is checked again in case it was removed after the listing was
                    // written.
                    if (!System.IO.Directory.Exists(cleanupLogfolder))
                    {
                        System.IO.Directory.CreateDirectory(cleanupLogfolder);
                    }
                    // One restore script is written per treatment, named by id and UTC time. It is
                    // written to disk before Commit.
                    cleanupLog = Path.Combine(cleanupLogfolder, string.Format("treatmentcleanup-t-{0}-{1}.sql", id, DateTime.UtcNow.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture)));
                    File.WriteAllText(cleanupLog, queries.ToString());

                    tx.Commit();
                    Console.WriteLine(string.Format("Fixed job {0}", id));
                }
                catch (Exception ex)
                {
                    // The error is reported and the transaction rolled back, and the loop
                    // continues with the next treatment.
                    Console.WriteLine("error cleaning up parameters for job with Id" + id + Environment.NewLine + ex.GetExceptionMessageIncludingInnerExceptions());
                    if (tx != null)
                    {
                        try
                        {
                            tx.Rollback();
                        }
                        catch
                        {
                        }
                    }
                }
                finally
                {
                    // The session is closed on success and on failure, so the next iteration's
                    // GetSession starts clean.
                    HibernateUtil.Instance.CloseSession();
                }
            }
            Console.WriteLine("Finished");
            Console.Read();
        }

        /// <summary>
        /// Returns the dependent rows of one tooth parameter that its definition no longer allows,
        /// without deleting anything. If the definition has no dependent parameters, all of the
        /// tooth's dependent rows are returned. If the tooth's ValueString matches no value in the
        /// definition, nothing is returned. Otherwise each root of the dependent tree is checked: a
        /// root unknown to the definition is flattened whole, and a known root is checked
        /// recursively.
        /// </summary>
        private static List<TextualDependentToothWorkParameter> UpdateTextualDependentParameter(DentalDB.Base.WorkParameters.Model.Treatment.Parameters.TextualWorkTypeParameter textParam, TextualToothWorkParameter toothParam)
        {
            List<TextualDependentToothWorkParameter> removableParams = new List<TextualDependentToothWorkParameter>();
            var depTextParams = textParam.Parameter.DependentParameterList;
            var dependToothParams = toothParam.DependentParameterList;
            if (depTextParams == null || !depTextParams.Any())
            {
                if (dependToothParams != null && dependToothParams.Any())
                {
                    removableParams.AddRange(dependToothParams);
                }
                return removableParams;
            }
            IEnumerable<DependentToothParameterTree> paramTree = toothParam.GetDependentParametersAsTree();
            var value = textParam.FindValueById(toothParam.ValueString);
            if (value == null)
                return removableParams;
            foreach (var node in paramTree)
            {
                //traverse tree
                var depParam = textParam.FindDependentParamById(node.Node.ShortName);
                // A dependent node whose ShortName the definition does not know is removed with
                // its whole subtree.
                if (depParam == null)
                {
                    removableParams.AddRange(Helper.Flatten(node));
                }
                else
                {
                    removableParams.AddRange(CheckAndUpdateDependentParameter(toothParam,depParam, value, node));
                }
            }
            return removableParams;
        }

        /// <summary>
        /// Walks one dependent subtree against the definition and returns its rows that are no
        /// longer valid. When the definition offers no dependent values for the parent's value, the
        /// whole subtree is removable. Otherwise the node is kept, and its value is looked up by
        /// DependentParamValueString. Each child is matched by ShortName among the parameters
        /// allowed for the parent's value. For example, if the definition allows child A but not
        /// child B, B and everything under it are returned, while A is checked again with the
        /// node's value, which may be null when no value matched.
        /// </summary>
        static List<TextualDependentToothWorkParameter> CheckAndUpdateDependentParameter(TextualToothWorkParameter baseParam, DependentTextualParameter rootDepParam, object value, DependentToothParameterTree tree)
        {
            List<TextualDependentToothWorkParameter> removableParams = new List<TextualDependentToothWorkParameter>();
            var valueList = rootDepParam.GetDependentValuesFromObject(value);
            if (valueList != null && valueList.Any())
            {
                var depValue = valueList.FirstOrDefault(v => v.ShortName == tree.Node.DependentParamValueString);

                var children = rootDepParam.GetDependentParametersFromObject(value);
                foreach (var childTree in tree.Children)
                {
                    var child = children.FirstOrDefault(p => p.ShortName == childTree.Node.ShortName);
                    if (child != null)
                    {
                        removableParams.AddRange(CheckAndUpdateDependentParameter(baseParam,child, depValue, childTree));
                    }
                    else
                    {
                        removableParams.AddRange(Helper.Flatten(childTree));
                    }

                }
            }
            else
            {
                removableParams.AddRange(Helper.Flatten(tree));
            }
            return removableParams;
        }
    }

    /// <summary>
    /// A typed DAO for dependent textual rows with an int key; it adds nothing to the generic base.
    /// </summary>
    class TextualDependentToothWorkParameterDAO : GenericHibernateDAO<TextualDependentToothWorkParameter, int>
    {
    }
}
