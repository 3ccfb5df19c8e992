namespace Mimerex.ImportAD
{
  using System;
  using System.Collections.Generic;
  using System.DirectoryServices;
  using System.DirectoryServices.ActiveDirectory;

  public static class Admin
  {
    #region Class members

    public static bool ImportPortraits = true;  // true if import enabled with -i general switch
    public static bool ImportEnabled = false;
    public static bool RemoveUsers = false;
    public static bool IncludeOutsideGroups = false;
    private static string StartingOuPath = "";

    // cache processed groups and users
    //keys are objectGUID for users and objectSid for groups
    private static Dictionary<string, int> ProcessedUsers = new Dictionary<string, int>();
    private static Dictionary<string, int> ProcessedGroups = new Dictionary<string, int>();

    //keys are PersonId, values are manager from distinguishedName
    //used for updating person manager cache table
    private static Dictionary<int, string> Managers = new Dictionary<int, string>();

    #endregion

    private static void Log(string text, params object[] args)
    {
      Program.Log(text, args);
    }

    private static void Log(string text)
    {
      Program.Log(text);
    }

    #region Functional part

    /// <summary>
    /// Users are cached by objectGUID, so a user reached through several groups is written to the
    /// database once and the same id is returned each time.
    /// </summary>
    public static int ProcessUser(AdObject de)
    {
      if (!ImportEnabled)
        return 0;

      Log("Processing: {0}", new object[] { de.Path });

      // cache processed groups and users
      string guid = de.Guid.ToString();
      if (ProcessedUsers.ContainsKey(guid))
      {
        Log("This User was processed before...returning.");
        return ProcessedUsers[guid];
      }
      // Create user in database
      int companyUserId = Db.ProcessUser(de);

      // cache processed groups and users
      ProcessedUsers.Add(guid, companyUserId);

      //Add user `manager` for updating person manager cache after all users are imported.
      if (Db.IsSetPersonManagersSettingsEnabled())
      {
        // Managers are collected here and written after all users exist, because a manager may be
        // imported later than the report.
        object manager = de.Properties["manager"].Value;
        if (manager != null)
          Managers.Add(companyUserId, manager.ToString());
        else
          Managers.Add(companyUserId, null);
      }

      // set flag for updating error status for persons with required fields, but which are not member of any group 
      if (AM.MandatoryProperties.ContainsKey((int)AM.Class.User))
      { 
        AM.NodesToRecalculateErrorState.Add(companyUserId);
      }
      
      Log("------------ Return ---------------------");

      return companyUserId;
    }

    /// <summary>
    /// Groups are cached by SID before their members are processed, so nested or cyclic group
    /// membership ends at the repeat instead of recursing forever.
    /// </summary>
    public static int ProcessGroup(AdObject de)
    {
      Log("Processing: {0}", new object[] { de.Path });

      // cache processed groups and users
      if (ProcessedGroups.ContainsKey(de.SID))
      {
        Log("This Group was processed before...returning.");
        return ProcessedGroups[de.SID];
      }

      // Create or update role
      int roleId = Db.ProcessRole(de);

      // cache processed groups and users
      ProcessedGroups.Add(de.SID, roleId);

      // Create members relation
      ProcessGroupMembers(roleId, de);

      Log("------------ Return ---------------------");

      return roleId;
    }


    /// <summary>
    /// Process group members, users of this group and evaluate if user is in Group OU
    /// </summary>
    /// <param name="roleId">DB role id</param>
    /// <param name="group">AD Object</param>
    public static void ProcessGroupMembers(int roleId, AdObject group)
    {
      Log("Processing: {0}", new object[] { group.Path });
      List<int> companyUsers = new List<int>();
      List<int> companyGroups = new List<int>();

      // `primaryGroupID' in AD is not listed in `member'
      Log("Searching for primary users...");

      // Users whose primary group is this one are not listed in member, so they are found by
      // primaryGroupID equal to the group RID across the whole domain.
      List<string> primaryMembers = 
        AD.SearchObjects(new AdObject(AD.GetAdRootPath(group), AD.UserName, AD.UserPswd), 
        string.Format("(&(objectCategory=user)(primaryGroupID={0}))", group.RID));

      Log("Found {0} primary users.", new object[] { primaryMembers.Count });
      foreach (var memberPath in primaryMembers)
      {
        Log("Processing primary user '{0}'", new object[] { memberPath });
        AdObject member = new AdObject(memberPath, AD.UserName, AD.UserPswd);
        // Primary member is outside imported OU
        if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(member))
        {
          Log("Member user is outside OU and 'outsidegroups' option not present, skipping...");
          continue;
        }
        int userId = ProcessUser(member);
        companyUsers.Add(userId);
      }

      Log("Searching for members...");
      List<string> members = AD.GetGroupMembers(group);
      Log("Found {0} members.", new object[] { members.Count });

      foreach (string objPath in members)
      {
        AdObject member = new AdObject(objPath, AD.UserName, AD.UserPswd);
        AdObject.AdClass memberClass = AdObject.AdClass.Unknown;
        try
        {
          memberClass = member.Class;
        }
        catch (DirectoryServicesCOMException ex)
        {
          // ExtendedError 8235 on reading the class means the object could not be read; it is
          // reported and skipped, and any other error stops the import.
          if (ex.ExtendedError == 8235)
          {
            Program.WriteYellowLine($"Can't read object \"{objPath}\"");
            continue;
          }
          else
          {
            throw;
          }
        }

        // member may be ForeignSecurityPrincipal!
        if ( memberClass == AdObject.AdClass.ForeignSecurityPrincipal )
        {
          Log("Memeber is Foreign Security Principal (FSP)");
          AdObject originalMember = member;
          // A foreign security principal stands for an object in another domain; on Resolved,
          // member is replaced by that object, and every other result skips it.
          switch ( ForeignSecurityPrincipal.Resolve(originalMember, out member))
          {
            case ForeignSecurityPrincipal.ResolveResult.Skipped:
              Program.WriteYellowLine($"Warning: Skipped ForeignSecurityPrincipal \"{originalMember.Path}\" (due settings).");
              continue;
            case ForeignSecurityPrincipal.ResolveResult.NotFound:
              Program.WriteYellowLine($"Warning: Skipped nonexisting ForeignSecurityPrincipal \"{originalMember.Path}\".");
              continue;
            case ForeignSecurityPrincipal.ResolveResult.Ignored:
              // FSP was ignored, no special message
              Log("FSP was ignored");
              continue;
            case ForeignSecurityPrincipal.ResolveResult.UnknownDomain:
              Program.WriteYellowLine("Warning: Unknown domain for FSP: " +
                                       originalMember.Path + ". FSP was skipped.");
              Log("FSP - unknown domain");
              continue;
            case ForeignSecurityPrincipal.ResolveResult.Resolved:
              // nothing, let the member variable return the resolved member
              memberClass = member.Class;
              break;
            default:
              Program.WriteYellowLine($"Warning: Skipped ForeignSecurityPrincipal \"" +
                                       originalMember.Path + "\" (unknown resolution result).");
              continue;
          }
        }

        Log("Processing member '{0}': {1}", new object[] { member.SchemaClassName, objPath });

        switch (memberClass)
        {
          case AdObject.AdClass.User:
            // Member user is outside imported OU
            if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(member))
            {
              Log("Member user is outside OU and 'outsidegroups' option not present, skipping...");
              continue;
            }
            int userId = ProcessUser(member);
            companyUsers.Add(userId);
            break;
          case AdObject.AdClass.Group:
            // Member group is outside imported OU
            if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(member))
            {
              Log("Member group is outside OU and 'outsidegroups' option not present, skipping...");
              continue;
            }
            int groupId = ProcessGroup(member);
            companyGroups.Add(groupId);
            break;
          default:
            break;
        }
      }

      // Assign user IDs to this role (and vice versa)
      Db.SetRoleMemberUsers(roleId, companyUsers);
      // Memberships are written after all members are collected, so the role gets the full user
      // and group lists in one call each.
      Db.SetRoleMemberGroups(roleId, companyGroups);

      Log("------------ Return ---------------------");
    }

    /// <summary>
    /// IndexOf above 0 requires the OU path to appear after the first character; a path that is
    /// exactly the OU path, or that does not contain it, counts as outside. Both sides are compared
    /// in lower case.
    /// </summary>
    private static bool ObjectInsideImportedOu(AdObject obj)
    {
      return obj.Path.ToLower().IndexOf(StartingOuPath) > 0;
    }
        
    internal static void RemoveOldUsers()
    {
      // Hands over every user id seen in this run as the set of users to keep.
      Db.RemoveOldUsers(ProcessedUsers);
    }

    #endregion Functional part

    internal static void SetStartingOuPath(AdObject ou)
    {
      // Keeps only the DN part after the last slash, in lower case, so server and protocol
      // prefixes don't affect the inside-OU test.
      StartingOuPath = ou.Path.Substring(ou.Path.LastIndexOf('/') + 1).ToLower();
    }

    internal static void UpdateManagers()
    {
      Db.SetPersonManagers(Managers);
      Db.UpdatePersonManagerCache();
    }


  }
}
