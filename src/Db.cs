/*
 * Keeps the importer's data in one SQLite file. Open must run first, because every helper works on
 * the single static connection it sets, and Execute, Scalar and Rows all build their commands
 * through Command. The AM region matches AD objects to nodes by GUID or key value, creates nodes
 * and rewrites their properties from the attribute map. The Admin region upserts roles and
 * persons, replaces role memberships, rebuilds the manager cache and retires persons no longer
 * imported.
 */
namespace Mimerex.ImportAD
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using System.Text.Json;
  using Microsoft.Data.Sqlite;

  /// <summary>
  /// The product's database, kept in SQLite (Microsoft.Data.Sqlite); a new file is created from
  /// Schema.sql beside the program.
  /// </summary>
  internal static class Db
  {
    /// <summary>
    /// Stays null until Open runs, so any helper called before Open fails on it.
    /// </summary>
    private static SqliteConnection Connection;

    public static void Open(string file)
    {
      // Checked before opening, because opening a missing file creates it empty; only such a new
      // file gets the schema.
      bool create = !File.Exists(file);
      Connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = file }.ToString());
      Connection.Open();
      // the two-argument isnull of the T-SQL in AM.GetQuery
      Connection.CreateFunction("isnull", (object value, object replacement) => value == null || value is DBNull ? replacement : value);
      if (create)
        Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Schema.sql")));
    }

    #region helpers

    /// <summary>
    /// A null value is bound as DBNull, so it reaches SQLite as NULL; the caller owns and disposes
    /// the command.
    /// </summary>
    private static SqliteCommand Command(string sql, params (string Name, object Value)[] parameters)
    {
      var command = Connection.CreateCommand();
      command.CommandText = sql;
      foreach (var parameter in parameters)
        command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
      return command;
    }

    private static int Execute(string sql, params (string, object)[] parameters)
    {
      using (var command = Command(sql, parameters))
        return command.ExecuteNonQuery();
    }

    /// <summary>
    /// ADO.NET gives null when there is no row and DBNull when the first value is NULL; the callers
    /// below test for the form they can meet.
    /// </summary>
    private static object Scalar(string sql, params (string, object)[] parameters)
    {
      using (var command = Command(sql, parameters))
        return command.ExecuteScalar();
    }

    /// <summary>
    /// All rows are read and the reader is closed before returning, so callers may run other
    /// commands on the connection while looping over the result.
    /// </summary>
    private static List<object[]> Rows(string sql, params (string, object)[] parameters)
    {
      var rows = new List<object[]>();
      using (var command = Command(sql, parameters))
      using (var reader = command.ExecuteReader())
        while (reader.Read())
        {
          var row = new object[reader.FieldCount];
          reader.GetValues(row);
          rows.Add(row);
        }
      return rows;
    }

    private static string Setting(string name)
    {
      return Scalar("select txtValue from tblSetting where txtName=@name", ("@name", name)) as string;
    }

    #endregion

    #region AM

    /// <summary>
    /// The maps ignore case and are keyed by AD class; a class with two rows keeps the last one. A
    /// NULL in any column makes the cast or Convert.ToInt32 throw.
    /// </summary>
    public static void LoadAdMap(out Dictionary<string, string> keyAttr, out Dictionary<string, int> classId, out Dictionary<string, int> kindId)
    {
      keyAttr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
      classId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      kindId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
      foreach (var row in Rows("select txtAdClass, txtKeyAttr, lintClassId, lintKindId from tblAdMap"))
      {
        string adClass = (string)row[0];
        keyAttr[adClass] = (string)row[1];
        classId[adClass] = Convert.ToInt32(row[2]);
        kindId[adClass] = Convert.ToInt32(row[3]);
      }
    }

    public static int GetAdImportFolderNodeId()
    {
      // min over no matching rows gives one NULL, read as DBNull, so an empty result is caught
      // here; with several folders the lowest id wins.
      object id = Scalar("select min(intNodeId) from tblNode where IsHidden=0 and lintClassId=@class", ("@class", (int)AM.Class.AdLoadFolder));
      if (id is DBNull)
        throw new Exception("The database has no AD import folder.");
      return Convert.ToInt32(id);
    }

    public static bool FindAmUserId(AdObject de, out int nodeId) => FindNode(de, AM.UserAdClass, out nodeId);

    public static bool FindAmComputerNodeId(AdObject de, out int nodeId) => FindNode(de, AM.ComputerAdClass, out nodeId);

    public static bool FindAmOuId(AdObject de, out int nodeId) => FindNode(de, AM.OuAdClass, out nodeId);

    /// <summary>Finds the node by GUID, else by key value; returns whether it was found by GUID.</summary>
    private static bool FindNode(AdObject de, string adClass, out int nodeId)
    {
      Guid guid = de.Guid;
      string key = AD.ParamStringOrEmpty(de, AdMap.GetKeyAttr(adClass)).ToLower();
      // SQLite reads a bare isnull as its ISNULL operator; quoted, it calls the registered function.
      var row = Rows(AM.GetQuery(adClass).Replace("isnull(", "\"isnull\"("), ("@guid", guid.ToString()), ("@guid2", guid.ToString("B")),
        ("@kindId", AdMap.GetKeyKindId(adClass)), ("@value", key)).FirstOrDefault();
      // Only the first row counts: column 0 is the node id and column 1 is 1 for a GUID match. No
      // row gives node id 0, the not-found value that callers test.
      nodeId = row == null ? 0 : Convert.ToInt32(row[0]);
      return row != null && Convert.ToInt32(row[1]) == 1;
    }

    public static int CreateObject(AM.Class nodeClass, string name, int parentId, string guid)
    {
      // Computer nodes take the class id that AdMap.GetKeyClassId gives for the computer AD class,
      // not the enum's own number.
      int classId = nodeClass == AM.Class.Computer ? AdMap.GetKeyClassId(AM.ComputerAdClass) : (int)nodeClass;
      return Convert.ToInt32(Scalar("insert into tblNode (lintClassId, lintParentId, txtName, txtLDAPGUID) values (@class, @parent, @name, @guid); select last_insert_rowid()",
        ("@class", classId), ("@parent", parentId), ("@name", name), ("@guid", guid)));
    }

    /// <summary>
    /// Writes every mapped attribute of the object's class to its properties. A node not yet bound by
    /// GUID takes its name from AD too; a new node has no properties to replace.
    /// </summary>
    public static void UpdateNodeProps(AdObject de, int nodeId, bool updateName, bool onlyInsert)
    {
      if (updateName)
        Execute("update tblNode set txtName=@name where intNodeId=@id", ("@name", AD.ParamStringOrEmpty(de, "name")), ("@id", nodeId));
      foreach (var row in Rows("select txtAdAttr, lintKindId, txtType from tblAdAttrMap where txtAdClass=@class", ("@class", de.SchemaClassName)))
      {
        string attribute = (string)row[0];
        object value = ReadValue(de, attribute, (string)row[2]) ?? DBNull.Value;
        // The old value is deleted even when the new one is empty, so an attribute cleared in AD
        // also clears its property.
        if (!onlyInsert)
          Execute("delete from tblProperty where lintNodeId=@id and lintKindId=@kind", ("@id", nodeId), ("@kind", row[1]));
        if (value != DBNull.Value)
          Execute("insert into tblProperty (lintNodeId, lintKindId, txtValue) values (@id, @kind, @value)", ("@id", nodeId), ("@kind", row[1]), ("@value", value));
      }
    }

    /// <summary>
    /// Picks the reader by the map's type name; any other name, such as 'string', reads as a
    /// string. Only 'datetime' uses AD.DateTimeFormat, which -dateformat sets.
    /// </summary>
    private static object ReadValue(AdObject de, string attribute, string type)
    {
      switch (type)
      {
        case "int": return AD.ParamIntOrNull(de, attribute);
        case "float": return AD.ParamFloatOrNull(de, attribute);
        case "bool": return AD.ParamBoolOrNull(de, attribute);
        case "datetime": return AD.ParamDateTimeOrNull(de, attribute, AD.DateTimeFormat);
        case "date": return AD.ParamDateOrNull(de, attribute);
        case "largeinteger": return AD.ParamDateTimeOrNullLargeInteger(de, attribute);
        case "image": return AD.ParamImgOrNull(de, attribute);
        default: return AD.ParamStringOrNull(de, attribute);
      }
    }

    public static void UpdateNodeGUID(int nodeId, string guid)
    {
      Execute("update tblNode set txtLDAPGUID=@guid where intNodeId=@id", ("@guid", guid), ("@id", nodeId));
    }

    public static void AddComputerToTmpTable(int nodeId)
    {
      Execute("insert into tblTmpComputer (lintNodeId) values (@id)", ("@id", nodeId));
    }

    /// <summary>Mandatory property kinds by class id (-1: every computer class).</summary>
    public static Dictionary<int, List<int>> LoadMandatoryProperties()
    {
      return Rows("select lintClassId, lintKindId from tblMandatoryProperty")
        .GroupBy(r => Convert.ToInt32(r[0]), r => Convert.ToInt32(r[1]))
        .ToDictionary(g => g.Key, g => g.ToList());
    }

    /// <summary>A node is in error when a mandatory property kind of its class has no value.</summary>
    public static void RecalculateErrorState(List<int> nodeIds)
    {
      // Distinct avoids updating a node twice. bError becomes 1 when a mandatory kind has no
      // property with a non-empty value, so a value of '' still counts as missing. That kind is
      // one of the node's class, or a -1 kind when the class has bComputer=1. A node whose class
      // has no tblClass row always gets 0, since the join yields nothing.
      foreach (int nodeId in nodeIds.Distinct())
        Execute(@"update tblNode set bError = exists (
  select 1 from tblMandatoryProperty m join tblClass c on c.intClassId=tblNode.lintClassId
  where (m.lintClassId=tblNode.lintClassId or (m.lintClassId=-1 and c.bComputer=1))
    and not exists (select 1 from tblProperty p where p.lintNodeId=tblNode.intNodeId and p.lintKindId=m.lintKindId and ifnull(p.txtValue,'')<>''))
where intNodeId=@id", ("@id", nodeId));
    }

    #endregion

    #region Admin

    public static string[] GetPersonNamePattern()
    {
      // Splits on spaces, commas and semicolons and drops empty parts: 'givenName, sn' gives two
      // names, and a missing setting gives an empty array.
      return (Setting("PersonNamePattern") ?? "").Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
    }

    public static bool IsSetPersonManagersSettingsEnabled()
    {
      return Setting("PersonManagers") == "1";
    }

    /// <summary>The role of a group, found again by the group's SID.</summary>
    public static int ProcessRole(AdObject de)
    {
      // The upsert keeps a group's role id across runs and refreshes its name from cn. SQLite
      // accepts this ON CONFLICT target only if txtSID has a unique index.
      return Convert.ToInt32(Scalar(@"insert into tblRole (txtSID, txtName) values (@sid, @name)
  on conflict (txtSID) do update set txtName=excluded.txtName;
select intRoleId from tblRole where txtSID=@sid", ("@sid", de.SID), ("@name", AD.ParamStringOrEmpty(de, "cn"))));
    }

    /// <summary>The person of an AD user on the user node that the AM part uses; returns the node id.</summary>
    public static int ProcessUser(AdObject de)
    {
      int nodeId;
      bool foundByGuid = FindAmUserId(de, out nodeId);
      // For node id 0 a new node is made under the AD import folder. A node found only by key
      // value gets its GUID stored, so later runs match it by GUID.
      if (nodeId == 0)
        nodeId = CreateObject(AM.Class.User, AD.ParamStringOrEmpty(de, "cn"), GetAdImportFolderNodeId(), de.Guid.ToString());
      else if (!foundByGuid)
        UpdateNodeGUID(nodeId, de.Guid.ToString());

      // Upserted by node id, so columns not listed here, such as the portrait, keep their values.
      // The login is the NetBIOS domain name, a backslash, then sAMAccountName.
      Execute(@"insert into tblPerson (lintNodeId, txtName, txtLogin, intLCID, txtDN, txtADPath, bDisabled)
  values (@id, @name, @login, @lcid, @dn, @path, @disabled)
  on conflict (lintNodeId) do update set txtName=excluded.txtName, txtLogin=excluded.txtLogin, intLCID=excluded.intLCID,
    txtDN=excluded.txtDN, txtADPath=excluded.txtADPath, bDisabled=excluded.bDisabled",
        ("@id", nodeId), ("@name", de.PersonName), ("@login", AD.GetNetbiosDomainName(de) + "\\" + AD.ParamStringOrEmpty(de, "sAMAccountName")),
        ("@lcid", de.LCID), ("@dn", de.DistinguishedName), ("@path", AD.DNtoPath(de.DistinguishedName)), ("@disabled", de.AccountIsDisabled));

      if (Admin.ImportPortraits)
      {
        byte[] portrait = de.Portrait;
        // The write is skipped when the stored and new hashes are equal, with ifnull treating NULL
        // as ''. A person without a portrait stays untouched, while a portrait removed in AD
        // clears the stored one.
        Execute("update tblPerson set imgPortrait=@portrait, txtPortraitHash=@hash where lintNodeId=@id and ifnull(txtPortraitHash,'')<>ifnull(@hash,'')",
          ("@portrait", portrait), ("@hash", de.PortraitHash), ("@id", nodeId));
      }
      return nodeId;
    }

    public static void SetRoleMemberUsers(int roleId, List<int> userIds)
    {
      SetMembers("tblRoleUser", "lintNodeId", roleId, userIds);
    }

    public static void SetRoleMemberGroups(int roleId, List<int> roleIds)
    {
      SetMembers("tblRoleRole", "lintMemberRoleId", roleId, roleIds);
    }

    /// <summary>The role's members in the table become exactly the given ids.</summary>
    private static void SetMembers(string table, string memberColumn, int roleId, List<int> memberIds)
    {
      // The ids go in once as a JSON array read by json_each. With [4,7] and stored members 4 and
      // 9, the delete drops 9 and the insert adds 7. An empty list gives '[]' and removes every
      // member.
      var ids = ("@ids", JsonSerializer.Serialize(memberIds));
      Execute($"delete from {table} where lintRoleId=@role and {memberColumn} not in (select value from json_each(@ids))", ("@role", roleId), ids);
      Execute($"insert or ignore into {table} (lintRoleId, {memberColumn}) select distinct @role, value from json_each(@ids)", ("@role", roleId), ids);
    }

    /// <summary>Each person's manager is the person with the manager's DN; none when unknown.</summary>
    public static void SetPersonManagers(Dictionary<int, string> managers)
    {
      // The manager is the person whose DN matches ignoring case; no match sets NULL, and several
      // matches take the first row SQLite returns.
      foreach (var manager in managers)
        Execute("update tblPerson set lintManagerId=(select lintNodeId from tblPerson where lower(txtDN)=lower(@dn)) where lintNodeId=@id",
          ("@dn", manager.Value), ("@id", manager.Key));
    }

    /// <summary>Each person with every manager up the chain and its level; a cycle ends at its first repeat.</summary>
    public static void UpdatePersonManagerCache()
    {
      // The cache is cleared and rebuilt in one batch. seen lists the ids on a chain, such as
      // ',3,' then ',3,5,', and a step stops at a manager already listed. With 3 managed by 5 and
      // 5 by 3, the pair (3,3) arises and manager<>person drops it. min(level) keeps the nearest
      // level.
      Execute(@"delete from tblPersonManager;
with recursive chain (person, manager, level, seen) as (
  select lintNodeId, lintManagerId, 1, ',' || lintNodeId || ',' from tblPerson where lintManagerId is not null
  union all
  select c.person, p.lintManagerId, c.level + 1, c.seen || c.manager || ','
  from chain c join tblPerson p on p.lintNodeId=c.manager
  where p.lintManagerId is not null and instr(c.seen, ',' || c.manager || ',')=0)
insert into tblPersonManager (lintPersonId, lintManagerId, intLevel)
select person, manager, min(level) from chain where manager<>person group by person, manager");
    }

    /// <summary>Persons imported from AD earlier whose nodes are not kept are removed, with their nodes.</summary>
    public static void RemoveOldUsers(Dictionary<string, int> keep)
    {
      // Only persons with a DN count as imported from AD. The gone ids are fixed once in a temp
      // table, so every statement acts on the same set. Their links are cleared before the person
      // rows go, and their nodes are hidden, not deleted. An empty keep removes every such person.
      Execute(@"create temp table tmpGone as select lintNodeId id from tblPerson
  where txtDN is not null and lintNodeId not in (select value from json_each(@keep));
delete from tblRoleUser where lintNodeId in (select id from tmpGone);
delete from tblPersonManager where lintPersonId in (select id from tmpGone) or lintManagerId in (select id from tmpGone);
update tblPerson set lintManagerId=null where lintManagerId in (select id from tmpGone);
update tblNode set IsHidden=1 where intNodeId in (select id from tmpGone);
delete from tblPerson where lintNodeId in (select id from tmpGone);
drop table tmpGone", ("@keep", JsonSerializer.Serialize(keep.Values)));
      Program.Log("Old users removed.");
    }

    public static bool GetForeignDomain(string domainSid, out string ldapPath, out bool enabled)
    {
      // ldapPath is null when there is no row or the path is NULL; the return value tells only
      // whether the domain SID has a row.
      var row = Rows("select txtLdapPath, bEnabled from tblForeignDomain where txtDomainSid=@sid", ("@sid", domainSid)).FirstOrDefault();
      ldapPath = row?[0] as string;
      enabled = row != null && Convert.ToInt32(row[1]) != 0;
      return row != null;
    }

    #endregion
  }
}
