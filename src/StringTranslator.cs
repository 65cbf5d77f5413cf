/*
 * Loads a table of string translations from a SQL Server database into a shared static map keyed
 * by lower-cased language code, and looks strings up in that map. Each new instance reloads the
 * whole table, builds a fresh map under a lock, then publishes it with one reference assignment.
 * Translate reads whichever map was published last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration;
using System.Data.SqlClient;
using System.Data;
using System.Security.Permissions;
using System.Security;

namespace SSRSTranslator
{
    public class StringTranslator
    {
        private const string magicString = "##";
        /// <summary>
        /// Maps a lower-cased language prefix to a map from Name column text to that language's
        /// text. It is replaced as a whole, never edited in place, so readers see either the old
        /// map or the new one.
        /// </summary>
        public static volatile Dictionary<string, Dictionary<string, string>>
                Translations;

        [SecuritySafeCritical]
        public string Translate(string value, string language)
        {
            if (value == null)
                return null;
            // A value that does not already start with "##" gets "##" added on both ends before
            // lookup, so "Total" is looked up as "##Total##".
            if (value.IndexOf(magicString) != 0)
                value = magicString + value + magicString;

            Dictionary<string, string> stringDictionary;
            // Keys are stored lower-cased, so language must be passed in lower case to match.
            Translations.TryGetValue(language, out stringDictionary);
            // если языка перевода не обнаружили, то возвращаем исходное значение
            if (stringDictionary == null)
                return value;
            string translatedValue;
            stringDictionary.TryGetValue(value, out translatedValue);
            // если перевода нет, то вернуть исходное значение
            if (translatedValue == null)
                return value;
            return translatedValue;
        }

        /// <summary>Конструктор класса</summary>
        public StringTranslator()
        {
            // Every construction rereads the whole MetaTranslation table and replaces the shared
            // map.
            FillTranslations();
        }

        private static readonly object lockObject = new object();
        /// <summary> Заполняет словарь строк соответствий между исходными и
        /// переведёнными строками. </summary>
        [SecuritySafeCritical]
        private static void FillTranslations()
        {
            SqlClientPermission p = new SqlClientPermission
              (PermissionState.Unrestricted);
            // Asserts unrestricted SqlClient permission so that opening the connection succeeds
            // when callers up the stack lack that permission.
            p.Assert();
            var cs = ConfigurationManager.ConnectionStrings;
            if (cs == null) throw new Exception("Zero error access to connection string");
            var entry = ConfigurationManager.ConnectionStrings["PRIZConnectionString"];
            if (entry == null) throw new Exception("First error access to connection string");
            var connectionString = ConfigurationManager.ConnectionStrings["PRIZConnectionString"].ConnectionString;
            if (connectionString == null) throw new Exception("Second error access to connection string");
            SqlConnection connection = new SqlConnection(connectionString);
            // The connection is opened before the try, so a failed Open has no Close to run.
            connection.Open();
            try
            {
                // Serializes concurrent reloads so that only one builds and publishes a map at a
                // time.
                lock(lockObject)
                {
                Dictionary<string, Dictionary<string, string>> translations =
                       new Dictionary<string, Dictionary<string, string>>();
                using (SqlCommand command = connection.CreateCommand())
                {
                command.CommandText = "select * from MetaTranslation";
                DataTable table = new DataTable();
                using (SqlDataReader reader = command.ExecuteReader())
                {
                    table.Load(reader);
                    reader.Close();
                }
                List<string> languages = new List<string>();
                foreach (DataColumn column in table.Columns)
                {
                    int indexInName = column.ColumnName.IndexOf("Name");
                    // если это не колонка "Name", то действуем дальше
                    if (indexInName > 0)
                    {
                        string languageLetter =
                          column.ColumnName.Substring(0, indexInName);
                        languages.Add(languageLetter);
                        // чтобы сразу, от греха подальше
                        translations[languageLetter.ToLower()] =
                          new Dictionary<string, string>();
                    }
                }
                foreach (DataRow row in table.Rows)
                {
                    foreach (string language in languages)
                    {
                        // Rows with a repeated Name overwrite earlier ones. The "as string" turns
                        // DBNull into null.
                        translations
                            [language.ToLower()]
                            [row["Name"].ToString()] =
                            row[language + "Name"] as string;
                    }
                }
                }
                // The map is published only after every row is loaded.
                Translations = translations;
                }
            }
            finally
            {
                connection.Close();
            }
        }

    }
}
