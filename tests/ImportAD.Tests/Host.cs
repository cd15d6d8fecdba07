using System.Diagnostics;
using Npgsql;

// One directory and one database serve every test: run them one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ImportAD.Tests
{
    /// <summary>
    /// The test hosts of stubs/: the sample domains and the stand-in database, and the program
    /// run as its users run it.
    /// </summary>
    static class Host
    {
        public const string Login = "importer@corp.example", Pswd = "Import.Pass1";
        public const string Corp = "LDAP://dc1.corp.example/";
        public const string Sales = "OU=Sales,DC=corp,DC=example";

        public static readonly string Root = FindRoot();

        static string FindRoot()
        {
            var dir = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir);
            return dir;
        }

        /// <summary>
        /// Runs the built program with these arguments: its exit code and all it printed.
        /// </summary>
        public static (int Code, string Output) Run(params string[] args)
        {
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ImportAD.dll"));
            foreach (var a in args) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd() + err.Result;
            p.WaitForExit();
            return (p.ExitCode, output);
        }

        /// <summary>
        /// Imports from this DN on dc1 into the stand-in database, with the sample login.
        /// </summary>
        public static (int Code, string Output) Import(string dn, params string[] more)
        {
            var args = new List<string> { "/adpath", Corp + dn, "/server", "localhost", "/db", "importad", "/login", Login, "/pswd", Pswd };
            args.AddRange(more);
            return Run(args.ToArray());
        }

        /// <summary>
        /// Recreates the stand-in database from stubs/importad.sql.
        /// </summary>
        public static void ResetDb()
        {
            Shell("bash " + Path.Combine(Root, "stubs", "database.sh"));
        }

        public static string Shell(string command)
        {
            var psi = new ProcessStartInfo("bash") { RedirectStandardOutput = true, RedirectStandardError = true };
            psi.ArgumentList.Add("-c");
            psi.ArgumentList.Add(command);
            using var p = Process.Start(psi);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            if (p.ExitCode != 0) throw new Exception(command + " failed: " + err.Result);
            return output;
        }

        /// <summary>
        /// Rows of a query on the stand-in database, NULL as null.
        /// </summary>
        public static List<object[]> Rows(string sql)
        {
            using var con = new NpgsqlConnection("Host=/var/run/postgresql;Pooling=false;Database=importad;Username=" + Environment.UserName);
            con.Open();
            using var cmd = new NpgsqlCommand(sql, con);
            using var reader = cmd.ExecuteReader();
            var rows = new List<object[]>();
            while (reader.Read())
            {
                var row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                rows.Add(row);
            }
            return rows;
        }

        public static object Scalar(string sql)
        {
            var rows = Rows(sql);
            return rows.Count == 0 ? null : rows[0][0];
        }
    }
}
