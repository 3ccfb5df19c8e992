/*
 * Runs the import from the command line. Main parses the switches into static settings on AD,
 * Admin and AM, then opens the database, binds PATH and classifies its object class. When both
 * parts are asked for, the AM part runs before the Admin part, and error states are recalculated
 * last for the node ids AM gathered. Exit code 2 means bad arguments, 1 means a failure during the
 * import and 0 means success.
 */
namespace Mimerex.ImportAD
{
  using System;
  using System.Linq;

  public static class Program
  {
    private const string Usage =
      "Usage: ImportAD -db FILE -u USER -p PASSWORD [-dateformat F] [-admin [-i] [-outsidegroups] [-removeusers]]\n" +
      "                [-users] [-computers] [-ou] [-flat] [-parent N] PATH";

    public static void Log(string text, params object[] args)
    {
      Console.WriteLine(text, args);
    }

    public static void Log(string text)
    {
      Console.WriteLine(text);
    }

    public static void WriteYellowLine(string text)
    {
      Console.ForegroundColor = ConsoleColor.Yellow;
      Console.WriteLine(text);
      Console.ResetColor();
    }

    public static int Main(string[] args)
    {
      string dbFile = null, path = null;
      Admin.ImportPortraits = false;
      try
      {
        for (int i = 0; i < args.Length; i++)
        {
          switch (args[i])
          {
            // A switch that takes a value reads the next argument; at the end of args this throws
            // IndexOutOfRangeException, which is caught below.
            case "-db": dbFile = args[++i]; break;
            case "-u": AD.UserName = args[++i]; break;
            case "-p": AD.UserPswd = args[++i]; break;
            case "-dateformat": AD.DateTimeFormat = args[++i]; break;
            case "-admin": Admin.ImportEnabled = true; break;
            case "-i": Admin.ImportPortraits = true; break;
            case "-outsidegroups": Admin.IncludeOutsideGroups = true; break;
            case "-removeusers": Admin.RemoveUsers = true; break;
            case "-users": AM.ImportUsers = true; break;
            case "-computers": AM.ImportComputers = true; break;
            case "-ou": AM.ImportOu = true; break;
            case "-flat": AM.FlatImport = true; break;
            // A non-numeric value throws FormatException, which is also caught below.
            case "-parent": AM.ParentNodeId = int.Parse(args[++i]); break;
            default:
              // The first bare argument becomes PATH; a second one, or any unknown switch, is an
              // error.
              if (args[i].StartsWith("-") || path != null)
                throw new ArgumentException("Unknown argument: " + args[i]);
              path = args[i];
              break;
          }
        }
        if (dbFile == null || path == null || AD.UserName == null || AD.UserPswd == null)
          throw new ArgumentException("-db, -u, -p and PATH are required.");
        if (!Admin.ImportEnabled && !AM.ImportEnabled)
          throw new ArgumentException("Nothing to import: give -admin, -users, -computers or -ou.");
      }
      catch (Exception ex) when (ex is ArgumentException || ex is IndexOutOfRangeException || ex is FormatException)
      {
        // For an IndexOutOfRangeException, the last argument is the switch left without its value.
        Console.Error.WriteLine(ex is ArgumentException ? ex.Message : "A switch lacks its value: " + args.Last());
        Console.Error.WriteLine(Usage);
        return 2;
      }

      try
      {
        Db.Open(dbFile);
        AdObject root = new AdObject(path, AD.UserName, AD.UserPswd);
        AD.SelectedPathType = GetPathType(root);
        if (AD.SelectedPathType == AD.ImportType.Invalid)
          throw new Exception(string.Format("Unsupported object class '{0}': {1}", root.SchemaClassName, path));

        AM.MandatoryProperties = Db.LoadMandatoryProperties();
        if (AM.ImportEnabled)
          ImportAm(root);
        if (Admin.ImportEnabled)
          ImportAdmin(root);
        Db.RecalculateErrorState(AM.NodesToRecalculateErrorState);
        return 0;
      }
      catch (Exception ex)
      {
        // Inner exceptions are printed too, the outermost first.
        for (Exception e = ex; e != null; e = e.InnerException)
          Console.Error.WriteLine("Error: " + e.Message);
        return 1;
      }
    }

    private static AD.ImportType GetPathType(AdObject root)
    {
      switch (root.Class)
      {
        case AdObject.AdClass.Group: return AD.ImportType.Group;
        case AdObject.AdClass.OrganizationalUnit:
        case AdObject.AdClass.Container: return AD.ImportType.Ou;
        case AdObject.AdClass.User: return AD.ImportType.User;
        case AdObject.AdClass.Computer: return AD.ImportType.Computer;
      }
      // Any other object is an import root only when its schema class is domainDNS, compared
      // ignoring case; everything else is Invalid, which Main rejects.
      return root.SchemaClassName.ToLower() == "domaindns" ? AD.ImportType.Dc : AD.ImportType.Invalid;
    }

    private static void ImportAm(AdObject root)
    {
      // The root's sink level is recorded before any object is processed.
      if (AM.FlatImport)
        AM.InitialSinkLevel = AD.GetSinkLevel(root);
      // A user or computer path imports only that object, and only when its switch was given.
      if (AD.SelectedPathType == AD.ImportType.User)
      {
        if (AM.ImportUsers)
          AM.ProcessUser(root);
        return;
      }
      if (AD.SelectedPathType == AD.ImportType.Computer)
      {
        if (AM.ImportComputers)
          AM.ProcessComputer(root);
        return;
      }
      // Parents before children: a DN with fewer parts comes first.
      if (AM.ImportOu)
        foreach (string ou in AD.SearchObjects(root, "(objectCategory=organizationalUnit)").OrderBy(p => p.Replace("\\,", "").Split(',').Length))
          AM.ProcessOU(Bind(ou));
      if (AM.ImportUsers)
        foreach (string user in AD.SearchObjects(root, "(objectCategory=user)"))
          AM.ProcessUser(Bind(user));
      if (AM.ImportComputers)
        foreach (string computer in AD.SearchObjects(root, "(objectCategory=computer)"))
          AM.ProcessComputer(Bind(computer));
    }

    private static void ImportAdmin(AdObject root)
    {
      // A Computer path has no case here, so only the manager and removal steps run for it.
      switch (AD.SelectedPathType)
      {
        case AD.ImportType.Group:
          Admin.ProcessGroup(root);
          break;
        case AD.ImportType.Ou:
        case AD.ImportType.Dc:
          // A Dc path skips SetStartingOuPath; both path types then process every group found
          // beneath the root.
          if (AD.SelectedPathType == AD.ImportType.Ou)
            Admin.SetStartingOuPath(root);
          foreach (string group in AD.SearchObjects(root, "(objectCategory=group)"))
            Admin.ProcessGroup(Bind(group));
          break;
        case AD.ImportType.User:
          Admin.ProcessUser(root);
          break;
      }
      // These steps run after all groups are processed, whatever the path type.
      if (Db.IsSetPersonManagersSettingsEnabled())
        Admin.UpdateManagers();
      if (Admin.RemoveUsers)
        Admin.RemoveOldUsers();
    }

    /// <summary>
    /// Every bound object uses the -u and -p credentials.
    /// </summary>
    private static AdObject Bind(string path)
    {
      return new AdObject(path, AD.UserName, AD.UserPswd);
    }
  }
}
