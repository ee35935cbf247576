/*
 * Holds one shared ApplicationSettings instance whose folder paths are computed on each read, and
 * whose stored values are filled by reflection from XML settings files.
 * LoadOrUpdateApplicationSettings only overlays what a file names, so loading several files in
 * turn onto the same instance lets a later file override an earlier one. A helper also joins the
 * messages of an exception chain.
 */
using DentalDB.Config;
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace DentalConfig
{
    public static class Config
    {
        public static readonly ApplicationSettings ApplicationSettings = new ApplicationSettings();
    }

    public class ApplicationSettings
    {
        public string AppDir
        {
            // BaseDirectory normally ends in a separator, so trimming gives /opt/app rather than
            // /opt/app/.
            get { return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar); }
        }

        public string ConfigDir
        {
            get { return Path.Combine(AppDir, "config"); }
        }

        public string UserSettingsFileFullName
        {
            // On Unix-like systems .NET resolves ApplicationData from XDG_CONFIG_HOME when that
            // variable is set, which is what the tests use.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DentalDB", "usersettings-db.xml"); }
        }

        public SQLSettings SQLSettings { get; set; }

        public string DataStoragePath { get; set; }

        public bool UserCADDataDirAsDBLocation { get; set; }

        /// <summary>
        /// Updates settings from the XML file whose root element is rootName: each child element
        /// sets the property of its name, and one with child elements of its own sets the members
        /// of that property. A file that does not exist changes nothing.
        /// </summary>
        public static void LoadOrUpdateApplicationSettings(string fileName, ApplicationSettings settings, string rootName)
        {
            // Backslashes become the platform separator, so a name such as config\file.xml also
            // resolves on Linux.
            fileName = fileName.Replace('\\', Path.DirectorySeparatorChar);
            if (!File.Exists(fileName))
                return;
            XElement root = XDocument.Load(fileName).Root;
            if (root.Name != rootName)
                throw new InvalidDataException("Root element is not " + rootName + ": " + fileName);
            Update(root, settings);
        }

        private static void Update(XElement element, object target)
        {
            foreach (XElement child in element.Elements())
            {
                var property = target.GetType().GetProperty(child.Name.LocalName);
                if (property == null)
                    throw new InvalidDataException("Unknown setting: " + child.Name);
                object value;
                // An element with children fills the existing nested object, or a new one from its
                // parameterless constructor, so omitted members keep their values; for example, an
                // SQLSettings element holding only Dialect changes only Dialect.
                if (child.HasElements)
                {
                    value = property.GetValue(target) ?? Activator.CreateInstance(property.PropertyType);
                    Update(child, value);
                }
                else
                {
                    // Text is parsed in the invariant culture, so 0.5 and true read the same on
                    // any locale; an empty leaf converts only into a string property.
                    value = Convert.ChangeType(child.Value, property.PropertyType, CultureInfo.InvariantCulture);
                }
                property.SetValue(target, value);
            }
        }
    }
}

namespace DentalConfig.Utils
{
    public static class ExceptionExtensions
    {
        public static string GetExceptionMessageIncludingInnerExceptions(this Exception ex)
        {
            string message = ex.Message;
            // Outermost message first, then each inner one on its own line: A wrapping B gives A,
            // newline, B.
            while ((ex = ex.InnerException) != null)
            {
                message += Environment.NewLine + ex.Message;
            }
            return message;
        }
    }
}
