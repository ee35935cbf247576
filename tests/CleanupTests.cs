/*
 * End-to-end tests that start the built cleanup program with dotnet, answer its prompts through
 * standard input, and check its output, its log and SQL files, and the SQLite rows it leaves. Each
 * test gets a fresh temporary folder that serves as the user's application data folder and holds
 * the database. Helpers write the user settings there, create the database from DentalDB.sql plus
 * extra rows, and read rows back as pipe-joined lines.
 */
using System;
using System.Data.SQLite;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace DepParamDuplicateCleanup.Tests
{
    /// <summary>
    /// Runs the built program as a user does, with typed answers and an application data folder
    /// (XDG_CONFIG_HOME) of each test's own.
    /// </summary>
    public class CleanupTests : IDisposable
    {
        /// <summary>
        /// Answers to the three prompts that a confirmed cleanup needs; the theory cases show that
        /// stopping after fewer answers, or answering N last, changes nothing.
        /// </summary>
        private const string Confirmed = "Y\nbackup created, CONTINUE cleanup\nY\n";

        /// <summary>
        /// xUnit creates a new instance for each test, so every test has its own folder, which
        /// Dispose removes.
        /// </summary>
        private readonly string home = Directory.CreateTempSubdirectory().FullName;

        private string Database
        {
            get { return Path.Combine(home, "DentalDB.db"); }
        }

        private string CleanupFolder
        {
            // The tests look for the tool's .log and restore .sql files here.
            get { return Path.Combine(home, "DentalDB\\treatmentcleanup"); }
        }

        public void Dispose()
        {
            Directory.Delete(home, true);
        }

        [Fact]
        public void SettingsFilesThatCannotBeReadStopTheTool()
        {
            // The unclosed element makes the user settings file malformed XML.
            WriteUserSettings("<DataStoragePath>");
            Assert.Contains("The file containing user settings configured via settings window is corrupted.", Run(""));

            // A copy of the build output in its own folder can hold a broken
            // defaultsettings-db.xml without touching the shared build folder; the expected
            // message shows the relative part with a backslash.
            string appDir = Directory.CreateDirectory(Path.Combine(home, "app", "config")).Parent.FullName;
            foreach (string file in Directory.GetFiles(AppContext.BaseDirectory))
            {
                File.Copy(file, Path.Combine(appDir, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(appDir, "config", "defaultsettings-db.xml"), "<DentalDB>");
            Assert.Contains("Error Loading File: \"" + appDir + "/config\\defaultsettings-db.xml\"", Run("", appDir));
        }

        [Fact]
        public void WithoutSQLSettingsTheDatabaseIsLookedForInTheDefaultPlaces()
        {
            // With no user settings, the database is expected at db/DentalDB.db under the build
            // folder. With UserCADDataDirAsDBLocation set, it is expected as DentalDB.db in
            // DataStoragePath, and once that file exists the tool gets as far as listing jobs.
            Assert.Contains("Database location:" + Path.Combine(AppContext.BaseDirectory, "db", "DentalDB.db") + "\nCould not find sqlite file", Run(""));

            WriteUserSettings("<DataStoragePath>" + home + "</DataStoragePath><UserCADDataDirAsDBLocation>true</UserCADDataDirAsDBLocation>");
            Assert.Contains("Database location:" + Database + "\nCould not find sqlite file", Run(""));
            Execute(File.ReadAllText("DentalDB.sql"));
            Assert.Contains("Affected jobs", Run(""));
        }

        [Fact]
        public void AConnectionStringIsPrintedWithoutItsPasswordAndUsed()
        {
            UseDatabase();
            WriteUserSettings(SQLSettings("<ConnectionString>Data Source=" + Database + ";Pwd=secret</ConnectionString>"));
            string output = Run("");
            // The Pwd part is expected to be left out of the printed string, while the connection
            // still opens.
            Assert.Contains("Connection string:Data Source=" + Database + "\n", output);
            Assert.Contains("Affected jobs", output);
        }

        [Fact]
        public void ADatabaseThatCannotBeOpenedIsReported()
        {
            // The folder named missing is never created, so SQLite cannot create the file.
            WriteUserSettings(SQLSettings("<ConnectionString>Data Source=" + Path.Combine(home, "missing", "DentalDB.db") + "</ConnectionString>"));
            Assert.Contains("Failed to establish database connection:\nunable to open database file", Run(""));
        }

        [Fact]
        public void TheAffectedJobsAreListedAndLoggedBeforeAnyQuestion()
        {
            UseDatabase();
            // Each location joins the DataStoragePath /cad set by UseDatabase with that job's
            // folder.
            string report = "ID:1, Date: '2017-03-01', Client: 'Smile Dental', Patient 'Anna Berg', Location: '/cad/job-1'\n"
                + "ID:2, Date: '2017-03-02', Client: 'Smile Dental', Patient 'Tom Weber', Location: '/cad/job-2'\n";
            Assert.Contains("Affected jobs\n" + report + "\nDo you want", Run(""));
            // The single log written for the listing holds exactly the report lines.
            Assert.Equal(report, File.ReadAllText(Directory.GetFiles(CleanupFolder, "treatmentcleanup-t-*.log").Single()));
        }

        [Theory]
        [InlineData("")]
        [InlineData("Y\nBackup created\n")]
        [InlineData("Y\nBackup created, continue cleanup\nN\n")]
        public void AnyOtherAnswerLeavesTheDatabaseUnchanged(string answers)
        {
            UseDatabase();
            string rows = DependentRows();
            Run(answers);
            Assert.Equal(rows, DependentRows());
        }

        [Fact]
        public void CleanupKeepsTheNewestCopyAndWritesARestoreScript()
        {
            UseDatabase();
            string rows = DependentRows();
            // Rows 2, 4, 7 and 8 are expected to remain, a second run finds nothing, and then
            // running every saved script restores the original rows exactly.
            Assert.Contains("Fixed job 1\nFixed job 2\nFinished", Run(Confirmed));
            Assert.Equal("2|1|Depth|0.5\n4|2|Depth|1.0\n7|4|Depth|0.5\n8|4|Depth.Bevel|No\n", DependentRows());
            Assert.Contains("No issues detected", Run(Confirmed));
            foreach (string script in Directory.GetFiles(CleanupFolder, "*.sql"))
            {
                Execute(File.ReadAllText(script));
            }
            Assert.Equal(rows, DependentRows());
        }

        [Fact]
        public void CleanupRemovesWhatTheDefinitionNoLongerAllowsWithTheDependentsBelowIt()
        {
            // Tooth 4: Margin Chamfer with Depth three times, an allowed Bevel, and Extra, unknown
            // to the definition, with two levels below it. Tooth 5: Margin Shoulder, which allows
            // Depth no values, with Depth twice and Bevel below it; Shade, which has no dependents.
            UseDatabase(@"INSERT INTO Treatment VALUES (4, '2017-03-04', 'Praxis Nord', 'Max Roth', 'job-4', 'workparams.xml');
INSERT INTO ToothWork VALUES (4, 4, 'Crown', 'Zirconia'), (5, 4, 'Crown', 'Zirconia');
INSERT INTO ToothWorkParameters VALUES (10, 4, 'Margin'), (11, 5, 'Margin'), (12, 5, 'Shade');
INSERT INTO TextualToothWorkParameter VALUES (10, 'Chamfer'), (11, 'Shoulder'), (12, 'A1');
INSERT INTO DependentToothWorkParameters VALUES (30, 10, 'Depth', '0.5'), (31, 10, 'Depth', '0.5'), (32, 10, 'Depth', '0.5'),
  (33, 10, 'Depth.Bevel', 'Yes'), (34, 10, 'Extra', 'x'), (35, 10, 'Extra.Sub', 'y'), (36, 10, 'Extra.Sub.Leaf', 'z'),
  (37, 11, 'Depth', '1.0'), (38, 11, 'Depth.Bevel', 'No'), (39, 11, 'Depth', '1.0'), (40, 12, 'Glaze', 'High');");
            // Job 4 has issues on two teeth but is expected to be listed only once.
            Assert.Single(Run(Confirmed).Split('\n'), line => line.StartsWith("ID:4,"));
            // Of the eleven added rows, only 32 (the last of three identical Depth rows) and 33
            // (the Bevel below it) stay. Extra and rows 35 and 36 below it are unknown to the
            // definition, 37 to 39 are not allowed under Shoulder, and 40 sits under Shade.
            Assert.Equal("32\n33\n", Execute("SELECT id FROM DependentToothWorkParameters WHERE parent_param_id >= 10"));
            // Nine lines, matching the nine removed rows: 30, 31 and 34 to 40.
            Assert.Equal(9, File.ReadAllLines(Directory.GetFiles(CleanupFolder, "treatmentcleanup-t-4-*.sql").Single()).Length);
        }

        private string Run(string input, string appDir = null)
        {
            // Runs the copied program when appDir is given, otherwise the build output beside the
            // tests.
            var start = new ProcessStartInfo("dotnet", Path.Combine(appDir ?? AppContext.BaseDirectory, "DepParamDuplicateCleanup.dll")) { RedirectStandardInput = true, RedirectStandardOutput = true };
            start.Environment["XDG_CONFIG_HOME"] = home;
            using (Process process = Process.Start(start))
            {
                process.StandardInput.Write(input);
                // Closing input after the answers means any further prompt reads end of input.
                process.StandardInput.Close();
                // Reading all output before WaitForExit stops a full output pipe from blocking the
                // child process.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        private void WriteUserSettings(string settings)
        {
            Directory.CreateDirectory(Path.Combine(home, "DentalDB"));
            File.WriteAllText(Path.Combine(home, "DentalDB", "usersettings-db.xml"), "<DentalDB>" + settings + "</DentalDB>");
        }

        private static string SQLSettings(string database)
        {
            return "<SQLSettings><DriverClass>NHibernate.Driver.SQLite20Driver</DriverClass><Dialect>NHibernate.Dialect.SQLiteDialect</Dialect>" + database + "</SQLSettings>";
        }

        /// <summary>Makes the database from the stand-in and the given rows, and points the user settings at it.</summary>
        private void UseDatabase(string rows = "")
        {
            Execute(File.ReadAllText("DentalDB.sql") + rows);
            // The absolute DataSourceString is used as it is, and /cad becomes the prefix of every
            // reported job location.
            WriteUserSettings(SQLSettings("<DataSourceString>" + Database + "</DataSourceString>") + "<DataStoragePath>/cad</DataStoragePath>");
        }

        private string Execute(string sql)
        {
            using (var connection = new SQLiteConnection("Data Source=" + Database))
            {
                connection.Open();
                using (var reader = new SQLiteCommand(sql, connection).ExecuteReader())
                {
                    string rows = "";
                    while (reader.Read())
                    {
                        // Each row becomes its column values joined by '|' plus a newline;
                        // statements without result rows, such as the INSERT scripts, return an
                        // empty string.
                        rows += string.Join("|", Enumerable.Range(0, reader.FieldCount).Select(reader.GetValue)) + "\n";
                    }
                    return rows;
                }
            }
        }

        private string DependentRows()
        {
            // Ordering by id lets two snapshots compare equal whenever they hold the same rows.
            return Execute("SELECT * FROM DependentToothWorkParameters ORDER BY id");
        }
    }
}
