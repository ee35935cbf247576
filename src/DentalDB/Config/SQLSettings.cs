using System.IO;

namespace DentalDB.Config
{
    public class SQLSettings
    {
        public string DriverClass { get; set; }

        public string Dialect { get; set; }

        /// <summary>The SQLite file; a relative one lies under the application directory.</summary>
        public string DataSourceString { get; set; }

        /// <summary>Used for any other database, in place of DataSourceString.</summary>
        public string ConnectionString { get; set; }

        public static SQLSettings CreateDefaultSettings(string folder)
        {
            return new SQLSettings
            {
                DriverClass = "NHibernate.Driver.SQLite20Driver",
                Dialect = "NHibernate.Dialect.SQLiteDialect",
                DataSourceString = Path.Combine(folder.Replace('\\', Path.DirectorySeparatorChar), "DentalDB.db")
            };
        }
    }
}
