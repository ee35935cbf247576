/*
 * Builds an NHibernate session factory once, lazily, from the SQL settings in the shared
 * application settings, and hands out one reused session from it. Construction never throws: a
 * failure is kept in LastError with its inner messages, and after that every GetSession call
 * throws it as InvalidOperationException. Settings must be loaded before Instance is first read,
 * because the factory is never rebuilt.
 */
using DentalConfig;
using DentalConfig.Utils;
using NHibernate;
using NHibernate.Cfg;
using System;
using System.IO;

namespace DentalDB.DataAccess
{
    /// <summary>
    /// One session factory, built on first use from the loaded SQL settings, and the session that
    /// is open on it.
    /// </summary>
    public class HibernateUtil
    {
        private static HibernateUtil instance;

        private readonly ISessionFactory sessionFactory;

        private ISession session;

        public static HibernateUtil Instance
        {
            // The first read builds the instance, and a failed build is kept as well, so later
            // reads never retry.
            get { return instance ?? (instance = new HibernateUtil()); }
        }

        public bool IsInitialized { get; private set; }

        public string LastError { get; private set; }

        private HibernateUtil()
        {
            try
            {
                ApplicationSettings settings = DentalConfig.Config.ApplicationSettings;
                string connectionString = settings.SQLSettings.ConnectionString;
                // Without a ConnectionString, the SQLite path resolves against AppDir:
                // db/DentalDB.db becomes AppDir/db/DentalDB.db, while an absolute path stays as it
                // is because Path.Combine then ignores AppDir.
                if (String.IsNullOrEmpty(connectionString))
                {
                    connectionString = "Data Source=" + Path.GetFullPath(Path.Combine(settings.AppDir, settings.SQLSettings.DataSourceString));
                }
                Configuration configuration = new Configuration();
                configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionDriver, settings.SQLSettings.DriverClass);
                configuration.SetProperty(NHibernate.Cfg.Environment.Dialect, settings.SQLSettings.Dialect);
                configuration.SetProperty(NHibernate.Cfg.Environment.ConnectionString, connectionString);
                // Mappings come from the NHibernate mapping resources embedded in this assembly.
                configuration.AddAssembly(typeof(HibernateUtil).Assembly);
                sessionFactory = configuration.BuildSessionFactory();
                IsInitialized = true;
            }
            catch (Exception ex)
            {
                LastError = ex.GetExceptionMessageIncludingInnerExceptions();
            }
        }

        /// <summary>Returns the open session, or opens one.</summary>
        public ISession GetSession()
        {
            if (!IsInitialized)
                throw new InvalidOperationException(LastError);
            // A session that was closed elsewhere is replaced rather than returned.
            if (session == null || !session.IsOpen)
            {
                session = sessionFactory.OpenSession();
            }
            return session;
        }

        public void CloseSession()
        {
            if (session != null)
            {
                session.Close();
                // Clearing the field makes the next GetSession open a fresh session.
                session = null;
            }
        }
    }
}
