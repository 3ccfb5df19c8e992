using System.Diagnostics;
using Microsoft.Data.Sqlite;

namespace ImportAD.Tests;

/// <summary>Starts the program on the sample directory of stubs/ad.sh and reads the database it wrote.</summary>
public static class Run
{
  public const string Admin = "CORP\\Administrator";
  public const string Importer = "importer@corp.local";
  public static readonly string Password = Environment.GetEnvironmentVariable("AD_PASS") ?? "Imp0rt.Pass";
  public const string Domain = "LDAP://localhost/DC=corp,DC=local";
  public const string Sales = "LDAP://localhost/OU=Sales,DC=corp,DC=local";
  public const string SalesTeam = "LDAP://localhost/CN=Sales Team,OU=Sales,DC=corp,DC=local";
  public const string ItStaff = "LDAP://localhost/CN=IT Staff,OU=IT,DC=corp,DC=local";

  /// <summary>A new database file name; with sql, the file is made from Schema.sql and then sql is run on it.</summary>
  public static string NewDb(string sql = null)
  {
    string db = Path.Combine(Path.GetTempPath(), $"importad-{Guid.NewGuid():N}.db");
    if (sql != null)
      Execute(db, File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")) + sql);
    return db;
  }

  /// <summary>ImportAD -db DB -u USER -p PASSWORD ARGS; the exit code and all it printed.</summary>
  public static (int Code, string Output) Import(string db, params string[] args) => ImportAs(Admin, db, args);

  public static (int Code, string Output) ImportAs(string user, string db, params string[] args)
  {
    var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
    start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ImportAD.dll"));
    foreach (var arg in new[] { "-db", db, "-u", user, "-p", Password }.Concat(args))
      start.ArgumentList.Add(arg);
    using var process = Process.Start(start)!;
    var error = process.StandardError.ReadToEndAsync();
    string output = process.StandardOutput.ReadToEnd();
    process.WaitForExit();
    return (process.ExitCode, output + error.Result);
  }

  public static List<object[]> Query(string db, string sql)
  {
    using var connection = new SqliteConnection("Data Source=" + db);
    connection.Open();
    using var command = connection.CreateCommand();
    command.CommandText = sql;
    using var reader = command.ExecuteReader();
    var rows = new List<object[]>();
    while (reader.Read())
    {
      var row = new object[reader.FieldCount];
      reader.GetValues(row);
      rows.Add(row);
    }
    return rows;
  }

  public static object Scalar(string db, string sql) => Query(db, sql).FirstOrDefault()?[0];

  public static void Execute(string db, string sql) => Query(db, sql);
}
