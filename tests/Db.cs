/*
 * Provides the helpers the test classes share. Reset reloads both databases from the schema and
 * seed scripts in the data folder beside the test binaries, and rewrites the registry settings the
 * integration reads. Exec, Int and Text each open their own connection for one statement and
 * dispose of it. Every test rewrites the same databases and registry key, so the assembly
 * attribute turns off parallel test runs.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace JallaVo.Tests
{
    // Both databases afresh through the SQL Server stand-in: the schemas of sql/ and the example's data.
    static class Db
    {
        /// <summary>
        /// The agency database. The accounting database is below, and it matches the Server,
        /// Database and User values that Registry writes.
        /// </summary>
        public const string Agency = "data source=127.0.0.1;initial catalog=Sejour;user id=renlator;password=renlator";
        public const string Accounting = "data source=127.0.0.1;initial catalog=Renlator;user id=renlator;password=renlator";
        /// <summary>
        /// The invoice date every test passes. The PeriodLock rows the lock tests insert cover it.
        /// </summary>
        public static readonly DateTime InvoiceDate = new DateTime(2026, 12, 1);

        public static void Reset()
        {
            // Discards pooled connections, so no connection from the previous test is carried into
            // the reload.
            SqlConnection.ClearAllPools();
            // Restores Pass, which a test may have blanked.
            Registry("Pass", "renlator");
            Load(Agency, "Agency");
            Load(Accounting, "Accounting");
        }

        public static void Registry(string name, string value)
        {
            // CreateSubKey opens the key or creates it. Every call rewrites the five fixed values
            // and then sets name, so that setting wins: Registry("User", "") leaves User empty.
            RegistryKey key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"Software\DraviZa\AgencyOnlineInt");
            key.SetValue("Server", "127.0.0.1");
            key.SetValue("Database", "Renlator");
            key.SetValue("User", "renlator");
            key.SetValue("Prg_User", "ADMIN");
            key.SetValue("Prg_Company", "01");
            key.SetValue(name, value);
        }

        static void Load(string connStr, string name)
        {
            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            string schema = File.ReadAllText(Path.Combine(dir, name + ".sql"));
            // Table names come from the schema's own CREATE TABLE statements. They are then
            // dropped in one statement, so the schema can be rerun on a loaded database.
            var tables = Regex.Matches(schema, @"CREATE TABLE (\w+)").Cast<Match>().Select(m => m.Groups[1].Value);
            Exec(connStr, "DROP TABLE IF EXISTS " + string.Join(", ", tables));
            Exec(connStr, schema);
            Exec(connStr, File.ReadAllText(Path.Combine(dir, name + ".seed.sql")));
        }

        public static void Exec(string connStr, string sql)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                new SqlCommand(sql, conn).ExecuteNonQuery();
            }
        }

        // PostgreSQL's sessions on both databases, besides the one that counts them, once the pools are cleared.
        public static int Sessions()
        {
            SqlConnection.ClearAllPools();
            for (int i = 0; ; i++)
            {
                int sessions = Int(Accounting, "select count(*) - 1 from pg_stat_activity where datname in ('sejour', 'renlator')");
                // Polls until no session remains, up to 26 reads with 200 ms pauses, about five
                // seconds. After that it returns the last count, even if that count is not zero.
                if (sessions == 0 || i == 25) return sessions;
                Thread.Sleep(200);
            }
        }

        // A deferred trigger makes the agency database refuse to commit an update of InvoiceMatch.
        public static void RefuseAgencyCommit()
        {
            Exec(Agency, "CREATE OR REPLACE FUNCTION Refuse() RETURNS trigger LANGUAGE plpgsql AS 'BEGIN RAISE EXCEPTION ''commit refused''; END';" +
                " CREATE CONSTRAINT TRIGGER Refuse AFTER UPDATE ON InvoiceMatch DEFERRABLE INITIALLY DEFERRED FOR EACH ROW EXECUTE FUNCTION Refuse()");
        }

        public static int Int(string connStr, string sql)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                object value = new SqlCommand(sql, conn).ExecuteScalar();
                // A null result reads as 0. Convert.ToInt32 rounds a fractional amount to the
                // nearest whole number, with midpoints going to even.
                return value is DBNull ? 0 : Convert.ToInt32(value);
            }
        }

        public static string Text(string connStr, string sql)
        {
            using (var conn = new SqlConnection(connStr))
            {
                conn.Open();
                return Convert.ToString(new SqlCommand(sql, conn).ExecuteScalar());
            }
        }
    }
}
