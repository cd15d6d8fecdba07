/*
 * Console entry point that reads command-line switches, validates them, then walks an LDAP
 * directory object and hands users, groups, computers and organizational units to the Admin and AM
 * import routines, which are backed by a SQL database through Db. Main fixes the order of work:
 * parse and check the switches, set static flags on Admin, AM and AD, check the database version,
 * bind to the LDAP path, then dispatch on the class of the selected object. ProcessObjectsInFolder
 * recurses through containers and OUs. Progress output uses "retreat" helpers that overwrite a
 * single console line with backspaces, sharing nLastRetStrLen. Log appends timestamped lines,
 * tagged with the calling method, to an optional file.
 */
using System;
using System.Text;
using System.DirectoryServices;
using System.Reflection;
using Mimerex.ImportAD.Util;
using System.IO;

namespace Mimerex.ImportAD
{
  /// <summary>
  /// All state is static and is set once by Main before any import call, so the helpers and
  /// ProcessObjectsInFolder read flags that Main has already fixed.
  /// </summary>
  static class Program
  {
    /// <summary>
    /// Filled by CmdLine.Parse at the start of Main; every later switch lookup reads this instance.
    /// </summary>
    internal static CmdLine CmdLine = new CmdLine();
    private static bool ShowProgress = false;         // show import progress
    /// <summary>
    /// Screen length of the text last written by WriteRetreat; WriteRetreatFinish resets it to 0.
    /// </summary>
    private static int nLastRetStrLen = 0;            // length of last retreat string len
    private static bool WaitAtEnd = false;             // wait for enter before exit
    private static string LogFile;                    // log file path
    /// <summary>
    /// Cleared by /noportraits; public so that import code outside this class can read it.
    /// </summary>
    public static bool ImportPortraits = true;        // import user portraits (shared)

    /// <summary>
    /// /conn takes precedence; otherwise /server plus /db build an integrated-security string, e.g.
    /// /server srv /db mydb gives "Data Source=srv;Initial Catalog=mydb;Integrated Security=True";
    /// with neither form present it yields null.
    /// </summary>
    public static string ConnectionString
    {
      get
      {
        if (CmdLine[CmdParam.Conn].IsPresent)
          return CmdLine[CmdParam.Conn].Value;
        else if (CmdLine[CmdParam.Server].IsPresent && CmdLine[CmdParam.Db].IsPresent)
          return "Data Source=" + CmdLine[CmdParam.Server].Value + ";Initial Catalog=" + CmdLine[CmdParam.Db].Value + ";Integrated Security=True";
        else
          return null;
      }
    }

    static string AppVersion
    {
      get
      {
        var ver = Assembly.GetEntryAssembly().GetName().Version;
        return string.Format("{0}.{1}.{2}", ver.Major, ver.Minor, ver.Build);
      }
    }

    static void ShowHelp()
    {
      Console.WriteLine(
@"
Syntax:
-------
ImportAD.exe /adpath <LDAP path> 
  [/conn <connection string> | /server <name> /db <name>] 
  [/users <options> | /objects <options>]
  [/usermap Target=Property ...] [/progress] [/wait] [/help] [/log <logfile>]
  [/login] [/pswd]

Parameters:
-----------
  /adpath <LDAP path>  - LDAP path, from which import starts
  /conn <conn>         - MIMEREX database connection string (see notes)
  /server <name>       - SQL server name with MIMEREX databse
  /db <name>           - MIMEREX database name on SQL server
  /users <options>     - import users and groups to Administration, option:
    remove               = remove users not found in AD
    outsidegroups        = import groups laying outside imported OU (see notes)
  /objects <options>   - import users, computers, OU to AM as objects
    users                = import users
    computers            = import computers
    ou                   = import organization units
    flat                 = import only selected path (don't go to sub-OU's)
  /objectparentid <nodeID> - create new objects in AM as children of 
                             given object (see notes)
  /usermap Target=Property - maps LDAP Property to database column (Target)
  /login               - user login
  /pswd                - user password
  /progress            - Show progress during import process
  /wait                - Wait for keypress at program end
  /help                - Show this help
  /log <logfile>       - Create logfile
  /noportraits         - Do not import portraits to DB
    
Notes: 
-----
You can use ""/conn"" switch and specify exact SqlConection string, or just use
simple ""/server"" and ""/db"" switches with correct SQL server and database 
name.

If you use ""outsidegroups"" option and LDAP path head to OU, program include all
groups laying outside imported OU, which are members of groups inside imported
OU.

Option ""/objectparentid"" can only be used with option ""/objects"".

Sample usage:
-------------
1) ImportAD /adpath ""LDAP://CN=mygroup,DC=my,DC=domain"" 
   /server ""server\sql2005"" /db mimerex /users remove
2) ImportAD.exe /adpath ""LDAP://CN=mygroup,DC=my,DC=domain"" 
   /conn ""Data Source=server;Initial Catalog=mimerex;Integrated Security=True""
   /users remove
3) ImportAD.exe /adpath ""LDAP://CN=mygroup,DC=my,DC=domain"" 
   /server server /db mimerex /users /usermap ""Company='MIMEREX'"" 
   /usermap ""Company=AD.c""
4) ImportAD.exe /adpath ""LDAP://OU=myou,DC=my,DC=domain"" 
   /server server /db mimerex /users remove,outsidegroups
5) ImportAD.exe /adpath ""LDAP://OU=myou,DC=my,DC=domain"" 
   /server server /db mimerex /users remove,outsidegroups
   /objects users,computers,ou /wait
");
      // Help ends with the optional key wait, but after a parse failure WaitAtEnd has not been set
      // yet, so that path never waits.
      ShowWaitMsg();
    }

    static void ShowBanner()
    {
      Assembly _assembly = Assembly.GetExecutingAssembly();
      string _sCopyright;
      string _sVersion = _assembly.GetName().Version.ToString();
      _sVersion = _sVersion.Substring(0, _sVersion.LastIndexOf(".")); // cut build number

      object[] _cp = _assembly.GetCustomAttributes(typeof(System.Reflection.AssemblyCopyrightAttribute), false);
      if (_cp.Length == 1)
        _sCopyright = ((AssemblyCopyrightAttribute)_cp[0]).Copyright;
      else
        _sCopyright = "Copyright ©" + DateTime.Now.Year.ToString() + "MIMEREX s.r.o. all rights reserved";
      
      // write banner
      Console.OutputEncoding = System.Text.Encoding.UTF8;
      Console.WriteLine("MIMEREX AD import v{0} {1}", _sVersion, _sCopyright);
    }

    /// <summary>
    /// Called before every exit that follows the /wait check, so the console stays open until a key
    /// is pressed.
    /// </summary>
    static void ShowWaitMsg()
    {
      if (WaitAtEnd)
      {
        Console.WriteLine(); Console.WriteLine("Press any key to exit...");
        Console.ReadKey();
      }
    }

    static void WriteRedLine(string str)
    {
      Console.ForegroundColor = ConsoleColor.Red;
      Console.WriteLine(str);
      Console.ResetColor();
    }

    public static void WriteYellowLine(string str)
    {
      Console.ForegroundColor = ConsoleColor.Yellow;
      Console.WriteLine(str);
      Console.ResetColor();
    }

    static void WriteGreenLine(string str)
    {
      Console.ForegroundColor = ConsoleColor.DarkGreen;
      Console.WriteLine(str);
      Console.ResetColor();
    }


    static void WriteProgressLine(string str)
    {
      if (ShowProgress) Console.WriteLine(str);
    }

    /// <summary>
    /// Restores the previous color rather than calling ResetColor, so it keeps whatever color was
    /// set before it.
    /// </summary>
    static void WriteProgressLine(string str, ConsoleColor col)
    {
      if (ShowProgress)
      {
        ConsoleColor old = Console.ForegroundColor;
        Console.ForegroundColor = col;
        Console.WriteLine(str);
        Console.ForegroundColor = old;
      }
    }


    static void WriteProgress(string str)
    {
      if (ShowProgress) Console.Write(str);
    }

    /// <summary>
    /// Each call overwrites the previous one in place; WriteRetreatFinish must close the sequence
    /// so that later output starts on a fresh line.
    /// </summary>
    public static void WriteRetreat(string str)
    {
      if (ShowProgress)
      {
        // Pads over a longer previous retreat string, then backs the cursor to the start of this
        // one so that the next retreat or finish string overwrites it.
        string pad = new string(' ', Math.Max(0, nLastRetStrLen - str.Length));
        // Example: previous text 13 chars, new text 10 chars gives 3 spaces of padding and 13
        // backspaces, leaving the cursor at the start of the new text.
        Console.Write(str + pad + new string('\b', str.Length + pad.Length));
        // Only the visible text length is kept; the trailing padding is blank, so the next call
        // pads only from this length.
        nLastRetStrLen = str.Length;
      }
    }

    static void WriteRetreatFinish(string str, ConsoleColor col)
    {
      if (ShowProgress)
      {
        ConsoleColor old = Console.ForegroundColor;
        string pad = "";
        // Pads over a longer pending retreat string, e.g. "done" after a 20-char entry gets 16
        // spaces, then ends the line.
        int padLength = nLastRetStrLen - str.Length;
        if (padLength > 0) pad = new string(' ', padLength);
        Console.ForegroundColor = col;
        Console.WriteLine(str + pad);
        Console.ForegroundColor = old;
        // Zeroed because the line is finished; the next retreat starts on a new line with nothing
        // to overwrite.
        nLastRetStrLen = 0;
      }
    }


    /// <summary>
    /// Strings over 75 chars become the first 72 plus "...", so display entries never exceed 75
    /// chars; an 80-char name comes out as 75.
    /// </summary>
    public static string TrimStringToDisplay(string str)
    {
      if (str.Length > 75)
        return (str.Substring(0, 72) + "...");
      else
        return str;
    }

    static void WriteError(string str)
    {
      WriteRedLine(str);
    }

    /// <summary>
    /// Formats first, then defers to the single-string overload; calls that pre-format with
    /// string.Format bind straight to that overload.
    /// </summary>
    public static void Log(string text, params object[] args)
    {
      Log(string.Format(text, args));
    }

    public static void Log(string text)
    {
      // Without /log every call is a no-op, so the stack walk below costs nothing.
      if (LogFile == null || LogFile.Length == 0) return;

      var stackTrace = new System.Diagnostics.StackTrace();
      string funcName = "";
      // Skips every frame named "Log", covering both overloads, so the tag names the first real
      // caller.
      foreach (var frame in stackTrace.GetFrames())
      {
        if (frame.GetMethod().Name != "Log")
        {
          // Drops the namespace prefix, giving tags such as "Program.Main".
          funcName = string.Format("{0}.{1}", frame.GetMethod().DeclaringType.ToString().Replace("Mimerex.ImportAD.", ""), frame.GetMethod().Name);
          break;
        }
      }

      var dtInfo = new System.Globalization.DateTimeFormatInfo();
      // The "F" format below uses this pattern, giving e.g. "2024-01-31 14:05:09" regardless of
      // the current culture.
      dtInfo.FullDateTimePattern = "yyyy-MM-dd HH:mm:ss";

      try
      {
        // Write failures are swallowed so that logging can never stop an import.
        File.AppendAllText(LogFile, string.Format("[{0}]-[{1}]: {2}\r\n", DateTime.Now.ToString("F", dtInfo), funcName, text));
      }
      catch (Exception)
      {
      }
    }

    // (recursively) insert all objects inside given folder, into SQL database table
    static void ProcessObjectsInFolder(AdObject de)
    {
      // Called for the selected root and again for each nested OU and container, so the log shows
      // entry into and "Return" from every level.
      Log(string.Format("Started at: {0}", de.Path));

      foreach (DirectoryEntry child in de.Children)
      {
        // The listed child is released once its path is read; the reopened object at the end of
        // the pass, after the recursion into its own contents.
        using AdObject adChild = new AdObject(child.Path, AD.UserName, AD.UserPswd);
        child.Dispose();

        // Assumes each child has a "name" property; used only for display and logging.
        string name = adChild.Properties["name"].Value.ToString();
        // Classes other than the five listed fall through without any action.
        switch (adChild.Class)
        {
          case AdObject.AdClass.User:
            // A user can go to both targets: the Admin user tables when /users is given, and AM
            // objects when /objects users is given.
            if (Admin.ImportEnabled || AM.ImportUsers)
            {
              WriteRetreat(string.Format("  User: {0}", TrimStringToDisplay(name)));
              Log(string.Format("User: {0}", name));
            }
            if (Admin.ImportEnabled) Admin.ProcessUser(adChild);
            if (AM.ImportUsers) AM.ProcessUser(adChild);
            break;

          // Groups matter only to Admin import; AM never receives them here.
          case AdObject.AdClass.Group:
            Log(string.Format("group: {0}", name));
            if (Admin.ImportEnabled)
            {
              WriteRetreat(string.Format("  Group: {0}", TrimStringToDisplay(name)));
              Admin.ProcessGroup(adChild);
            }
            break;

          // The OU is announced even when AM.ImportOu is off, because its contents are still
          // walked for users and computers.
          case AdObject.AdClass.OrganizationalUnit:
            Log(string.Format("organizationalunit: {0}", name));
            WriteRetreat(string.Format("  Org. unit: {0}", TrimStringToDisplay(name)));
            // The OU is handed to AM before its children, so its own entry is processed before
            // anything beneath it.
            if (AM.ImportOu) AM.ProcessOU(adChild);
            // Recursion happens inside the using scope, so every ancestor level keeps its object
            // open while its subtree is walked.
            ProcessObjectsInFolder(adChild);        // proceed inside recursively
            break;

          case AdObject.AdClass.Computer:
            if (AM.ImportComputers)
            {
              Log(string.Format("computer: {0}", name));
              WriteRetreat(string.Format("  Computer: {0}", TrimStringToDisplay(name)));
              AM.ProcessComputer(adChild);
            }
            break;

          // Containers are never passed to AM as objects; they are only walked.
          case AdObject.AdClass.Container:
            Log(string.Format("container: {0}", name));
            WriteRetreat(string.Format("  Container: {0}", TrimStringToDisplay(name)));
            ProcessObjectsInFolder(adChild);
            break;
        }
      }

      Log("Return");
    }

    /// <summary>
    /// Exit code 0 means success or help shown, 1 any validation, connection or import error.
    /// </summary>
    static int Main(string[] args)
    {
      ShowBanner();
      try
      {
        // Any parse exception is reported with help and exit code 1 before any other switch is
        // read.
        CmdLine.Parse(args);  // parse command line switches - init CmdLine object
      }
      catch (Exception e)
      {
        WriteError(e.Message);
        ShowHelp();
        return 1;
      }

      // portraits
      ImportPortraits = !CmdLine[CmdParam.NoPortraits].IsPresent;

      // wait switch
      WaitAtEnd = CmdLine[CmdParam.Wait].IsPresent;
      
      // help switch
      if (CmdLine[CmdParam.Help].IsPresent) { ShowHelp(); return 0; }

      // check required params
      foreach (CmdParam cpar in new CmdParam[] { CmdParam.AdPath, CmdParam.Conn, CmdParam.Users })
        if (!CmdLine[cpar].IsPresent)
        {
          // want database name and server or database?
          if ((cpar == CmdParam.Conn && CmdLine[CmdParam.Server].IsPresent && CmdLine[CmdParam.Db].IsPresent))
            continue;
          else
          {
            // Want users -> can be objects
            if (!(cpar == CmdParam.Users && CmdLine[CmdParam.Objects].IsPresent))
            {
              // /adpath is always required; the connection is satisfied by /conn or by /server
              // plus /db, and /users by /objects. Example: /adpath X /server s /db d /objects
              // users passes.
              WriteError(string.Format("Error: Missing parameter '{0}'", CmdLine[cpar].Name));
              ShowHelp();
              return 1;
            }
          }
        }

      // check paramaters with required value
      foreach (CmdParam cpar in new CmdParam[] { CmdParam.Db, CmdParam.AdPath, CmdParam.Server, CmdParam.Conn, CmdParam.Log, CmdParam.Login, CmdParam.Pswd, CmdParam.ObjectParentId })
        if (CmdLine[cpar].IsPresent && CmdLine[cpar].Value == null)
        {
          // These switches must carry a value; /users and /objects may be bare, and a bare /users
          // enables Admin import with no options.
          WriteError(string.Format("Error: Parameter '{0}' needs value", CmdLine[cpar].Name));
          ShowHelp();
          return 1;
        }

      // check users params
      if (CmdLine[CmdParam.Users].IsPresent)
      {
        // enable
        Admin.ImportEnabled = true;

        // select options
        string strOpt = CmdLine[CmdParam.Users].Value;
        if (strOpt != null && strOpt.Length > 0)
        {
          // Options are comma-separated and matched exactly, so "remove, outsidegroups" fails on "
          // outsidegroups" because of the leading space.
          string[] options = strOpt.Split(new char[] { ',' });
          foreach (string opt in options)
          {
            switch (opt)
            {
              case "remove":
                Admin.RemoveUsers = true;
                break;

              case "outsidegroups":
                Admin.IncludeOutsideGroups = true;
                break;

              default:
                WriteError(string.Format("Error: Unknown option '{0}' in parameter '{1}'", opt, CmdLine[CmdParam.Users].Name));
                ShowHelp();
                return 1;
            }
          }
        }
      }

      // check objects params
      if (CmdLine[CmdParam.Objects].IsPresent)
      {
        // select options
        string strOpt = CmdLine[CmdParam.Objects].Value;
        if (strOpt != null && strOpt.Length > 0)
        {
          string[] options = strOpt.Split(new char[] { ',' });
          foreach (string opt in options)
          {
            switch (opt)
            {
              case "users":
                AM.ImportUsers = true;
                break;

              case "computers":
                AM.ImportComputers = true;
                break;

              case "ou":
                AM.ImportOu = true;
                break;

              case "flat":
                AM.FlatImport = true;
                break;

              default:
                WriteError(string.Format("Error: Unknown option '{0}' in parameter '{1}'", opt, CmdLine[CmdParam.Objects].Name));
                ShowHelp();
                return 1;
            }
          }
        }

        // "flat" changes only the traversal mode, so "/objects flat" alone or a bare /objects is
        // rejected here.
        if (!AM.ImportUsers && !AM.ImportComputers && !AM.ImportOu)
        {
          WriteError(string.Format("Error: Specify at least one option in parameter '{0}':\n users\n computers\n ou", CmdLine[CmdParam.Objects].Name));
          ShowHelp();
          return 1;
        }
      }

      // check we want to do something
      if (!Admin.ImportEnabled && !AM.ImportEnabled)
      {
        // Covers the case where /objects was given but AM still reports nothing to import.
        WriteError("Error: No 'users' or 'objects' parameter present.");
        ShowHelp();
        return 1;
      }

      // show progress
      ShowProgress = CmdLine[CmdParam.Progress].IsPresent;

      // parse node id 
      if (CmdLine[CmdParam.ObjectParentId].IsPresent)
      {
        int parentId = 0;
        // A non-numeric parent id is silently ignored, leaving AM.ParentNodeId at its existing
        // value.
        if (int.TryParse(CmdLine[CmdParam.ObjectParentId].Value, out parentId))
          AM.ParentNodeId = parentId;
      }

      LogFile = CmdLine[CmdParam.Log].Value;
      try
      {
        // Each run starts a fresh log; a failed delete is ignored and later lines are appended to
        // the old file.
        if (!string.IsNullOrEmpty(LogFile) && File.Exists(LogFile))
          File.Delete(LogFile);
      }
      catch { }

      // First log entry of the run; earlier steps could not log because LogFile was still unset.
      Log("App v.{0} started.", AppVersion);

      if (!ShowProgress)
      {
        Console.WriteLine("Importing objects from AD. It can take several minutes, please wait...");
      }

      string path = CmdLine[CmdParam.AdPath].Value;
      Log(string.Format("AdPath: {0}", path));

      // process 

      try
      {
        // Set before the user-map check and the version check, which both read the database
        // through Db.
        Db.ConString = ConnectionString;

        // Target can be one of the following values: Company, PersonalNumber or custom item in "@tPersonCust.Item" format
        // usermap switch parameters Target doesnt follow that format -> bad format
        if (CmdLine[CmdParam.UserMap].IsPresent && !CmdLine[CmdParam.UserMap].CheckValues())
          throw new Exception("Target can be one of the following values: Company, PersonalNumber or custom item in @tPersonCust.Item format");

        string error;
        // On a version mismatch only the message is shown and the run ends with 1, without the key
        // wait.
        if (!Db.IsCorrectDatabaseVersion(out error))
        {
          WriteRedLine(error);
          return 1;
        }

        // Loaded before any AD object is processed, so the user-map targets are known to the
        // import routines.
        Db.FillPropertyMap();

        // get credentials
        AD.UserName = CmdLine[CmdParam.Login].IsPresent ? CmdLine[CmdParam.Login].Value : null;
        AD.UserPswd = CmdLine[CmdParam.Pswd].IsPresent ? CmdLine[CmdParam.Pswd].Value : null;
        // Credentials are null when not given; AdObject receives them as they are.
        AD.DateTimeFormat = CmdLine[CmdParam.DateTimeFormat].IsPresent ? CmdLine[CmdParam.DateTimeFormat].Value : null;

        // Try to connect to specified path
        using (AdObject ado = new AdObject(path, AD.UserName, AD.UserPswd))
        {
          Log("Testing AD path");
          try
          {
            WriteProgressLine("Contacting AD controller...");
            // Reading "cn" forces the bind, so a bad path, an unreachable server or missing access
            // surfaces here and not during import.
            object dummy = ado.Properties["cn"].Value;
            string dn = ado.Properties["distinguishedName"].Value.ToString();
            Log("DN: {0}", dn);
          }
          catch (Exception e)
          {
            // something went wrong => path not found!
            WriteYellowLine("Error:\r\n------");
            WriteRedLine(string.Format("\"{0}\" - is not a valid LDAP path or server not responding or you have no access.", path));
            WriteYellowLine("\r\nDetail:\r\n-------");
            WriteRedLine(e.ToString());
            Log(string.Format("Testing AD path ends with exception:\r\n{0}", e.ToString()));
            ShowWaitMsg();
            // Returning inside the using block still disposes ado.
            return 1;
          }

          // Initialized only after the path is known to bind, using the same credentials.
          KnownDomains.Init(path, AD.UserName, AD.UserPswd);

          // we set AM initial level as the AD sink level, for flat import
          if (AM.FlatImport)
            AM.InitialSinkLevel = AD.GetSinkLevel(ado);

          // Filled before dispatch, because the AM processing calls below rely on
          // AM.MandatoryProperties.
          Db.MapMandatoryProperties(out AM.MandatoryProperties);

          try
          {
            // The class of the selected object picks the import mode; anything that is not a
            // group, container, OU, user or computer is treated as a whole domain root.
            if (ado.Class == AdObject.AdClass.Group)          // --- group selected ---
            {
              WriteProgressLine("> Group selected");
              Log(string.Format("Group '{0}' selected", ado.Properties["cn"].Value.ToString()));
              AD.SelectedPathType = AD.ImportType.Group;
              if (AM.ImportEnabled) WriteYellowLine("Warning: Group selected - no objects will be imported to Asset Management.");
              // Returning 0 here still runs the finally block; with Admin disabled, only the
              // required-property recalculation runs there.
              if (!Admin.ImportEnabled)
              {
                ShowWaitMsg();
                return 0;
              }
              WriteProgress("> Processing group:\n  ");
              // A selected group is imported as a whole by Admin; AM receives nothing, as the
              // warning above says.
              Admin.ProcessGroup(ado);
              WriteRetreatFinish("done", ConsoleColor.DarkGreen);
              if (Admin.RemoveUsers)
              {
                WriteProgress("> Removing old users...");
                Admin.RemoveOldUsers();
                WriteProgressLine("done", ConsoleColor.DarkGreen);
              }
            }
            else if ((ado.Class == AdObject.AdClass.Container) || (ado.Class == AdObject.AdClass.OrganizationalUnit))
            {   // --- ordinary org. unit selected ---
              Log("OU selected...");
              AD.SelectedPathType = AD.ImportType.Ou;
              WriteProgressLine("> OrganizationalUnit selected");
              // Without "outsidegroups" Admin is told the starting OU, so groups outside it can be
              // left out.
              if (!Admin.IncludeOutsideGroups)
                Admin.SetStartingOuPath(ado);

              WriteProgress("> Processing objects:\n");
              // Only when the selected object is a container or OU is there a recursive walk that
              // reaches AM objects.
              ProcessObjectsInFolder(ado);
              WriteRetreatFinish("done", ConsoleColor.DarkGreen);
              if (Admin.RemoveUsers)
              {
                WriteProgress("> Removing old users...");
                Admin.RemoveOldUsers();
                WriteProgressLine("done", ConsoleColor.DarkGreen);
              }
            }
            else if (ado.Class == AdObject.AdClass.User)      // --- user selected ---
            {
              string name = ado.Properties["cn"].Value.ToString();
              Log(string.Format("User '{0}' selected", name));
              AD.SelectedPathType = AD.ImportType.User;
              WriteProgress(string.Format("> Processing user '{0}'...", name));
              // Removal needs a full membership set, so for a single user it is only warned about
              // and never run.
              if (Admin.RemoveUsers)
                WriteYellowLine("Warning: \"Remove\" parameter will work only for DC root, group, container and organizational unit.");
              if (Admin.ImportEnabled) Admin.ProcessUser(ado);
              // Unlike the folder walk, this also checks AM.ImportEnabled before handing the user
              // to AM.
              if (AM.ImportEnabled && AM.ImportUsers) AM.ProcessUser(ado);
              WriteRetreatFinish("done", ConsoleColor.DarkGreen);
            }
            else if (ado.Class == AdObject.AdClass.Computer)  // --- computer selected ---
            {
              string name = ado.Properties["cn"].Value.ToString();
              Log(string.Format("Computer '{0}' selected", name));
              AD.SelectedPathType = AD.ImportType.Computer;
              WriteProgress(string.Format("> Processing computer '{0}'...", name));
              if (Admin.RemoveUsers)
                WriteYellowLine("Warning: \"Remove\" parameter will work only for DC root, group, container and organizational unit.");
              // Computers go only to AM; Admin has no computer handling.
              if (AM.ImportEnabled && AM.ImportComputers)
                AM.ProcessComputer(ado);
              WriteRetreatFinish("done", ConsoleColor.DarkGreen);
            }
            else
            {   // --- whole DC selected ---
              Log("Whole DC selected...");
              AD.SelectedPathType = AD.ImportType.Dc;
              WriteProgress("> Processing objects:\n  ");
              // A domain root is walked the same way as an OU, but SetStartingOuPath is not
              // called.
              ProcessObjectsInFolder(ado);
              WriteRetreatFinish("done", ConsoleColor.DarkGreen);
              if (Admin.RemoveUsers)
              {
                WriteProgress("> Removing old users...");
                Admin.RemoveOldUsers();
                WriteProgressLine("done", ConsoleColor.DarkGreen);
              }
            }
          }
          finally       // ... do this anyway
          {
            // The finally block runs after success, an early return or an exception; in the
            // exception case the error is then reported by the outer catch with exit code 1.
            if (Admin.ImportEnabled)
            {
              // process other settings
              WriteProgress("> Adding users to \"Everyone\" group...");
              // Post-import steps run in a fixed order: Everyone membership, nested group
              // membership, managers, then the rights cache, which comes last after all
              // memberships are updated.
              Db.AddAllUsersToRegisteredUsersGroup();
              WriteProgressLine("done", ConsoleColor.DarkGreen);
              WriteProgress("> Updating groups in groups membership...");
              Db.UpdateGroupInGroupMembership();
              WriteProgressLine("done", ConsoleColor.DarkGreen);
              WriteProgress("> Setting user managers...");
              Admin.UpdateManagers();
              WriteProgressLine("done", ConsoleColor.DarkGreen);
              // The required-property recalculation below runs even when only Admin import was
              // requested, using whatever nodes AM collected.
              Db.UpdateSectionsRightsCache();
            }
            // recalculate required property alert on updated nodes
            Db.CalculateRequiredPropertyAlert(AM.NodesToRecalculateErrorState, false);
          }
        }
      }
      catch (Exception e)
      {
        // Any exception from the database or AD work ends here and is printed with its full stack
        // trace.
        WriteError(e.ToString());
        Log(string.Format("Exception:\r\n{0}", e.ToString()));
        ShowWaitMsg();
        return 1;
      }

      // Reached only when no exception left the processing block.
      WriteGreenLine("\r\nImport was finished successfully");
      Log("App. exiting...");
      ShowWaitMsg();
      return 0;
    }

  }
}
