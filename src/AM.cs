/*
 * Brings directory users, computers and organizational units into the node tree kept by Db, one
 * object per call to ProcessUser, ProcessComputer or ProcessOU. Each call first skips objects that
 * are too deep for a flat import. It then looks up a matching node and creates one when none
 * exists. Last, it updates the node's properties and stores the directory GUID when the match was
 * not made by GUID. A new node goes under the import folder, or under its parent OU's node when
 * that OU was processed earlier in the run, so parents must be handled before their children. All
 * configuration and run state is static and shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mimerex.ImportAD
{
    public class AM
    {
        /// <summary>
        /// The values are class ids handed to Db.CreateObject and used as keys into
        /// MandatoryProperties.
        /// </summary>
        public enum Class
        {
            Computer = -1,
            NULL = 0,
            Templates = 3,
            DesktopComputer = 5,
            ComputerSet = 6,
            User = 7,
            Folder = 30,
            AdLoadFolder = 34,
            Notebook = 47,
        }

        #region configuration
        /// <summary>
        /// These are set before processing starts; ImportEnabled turns true as soon as any one of
        /// the three import flags is on.
        /// </summary>
        public static bool ImportUsers = false;
        public static bool ImportComputers = false;
        public static bool ImportOu = false;
        /// <summary>
        /// With FlatImport on, an object is skipped when its sink level exceeds InitialSinkLevel +
        /// 1; with InitialSinkLevel 2, for example, level 3 is imported and level 4 is skipped.
        /// </summary>
        public static bool FlatImport = false;
        public static int InitialSinkLevel = -1;
        #endregion

        public const string UserAdClass = "user";
        public const string OuAdClass = "organizationalUnit";
        public const string ComputerAdClass = "computer";
        public static bool ImportEnabled => ImportUsers || ImportComputers || ImportOu;

        /// <summary>
        /// Zero means the folder is not known yet; GetImportFolderNodeId then asks Db and caches
        /// any positive result.
        /// </summary>
        private static int AdImportedFolderNodeId = 0;
        /// <summary>
        /// This setter is write-only; a positive id makes each new node that has no mapped parent
        /// OU go under that node instead of the folder Db reports.
        /// </summary>
        public static int ParentNodeId { set => AdImportedFolderNodeId = value; }

        /// <summary>
        /// ProcessOU fills this with the node id of each OU it handles, and new children read it to
        /// find their parent. The key is the GUID's string form, and the map lives for the whole
        /// process.
        /// </summary>
        static Dictionary<string, int> MapAdGuid2NodeId = new Dictionary<string, int>();

        static private bool AddToTempTable = false;
        /// <summary>
        /// Collects node ids during the run for error state recalculation; the same id can be added
        /// more than once if an object is processed twice.
        /// </summary>
        static public List<int> NodesToRecalculateErrorState = new List<int>();

        /// <summary>
        /// Keyed by class id; the code here only checks whether a key is present, to decide whether
        /// a node is queued in NodesToRecalculateErrorState.
        /// </summary>
        public static Dictionary<int, List<int>> MandatoryProperties = new Dictionary<int, List<int>>();


        static private void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }

        static private void Log(string text)
        {
            Program.Log(text);
        }

        /// <summary>
        /// Returns the cached id when it is positive; a zero or negative result from Db is stored
        /// but not trusted, so the next call queries Db again.
        /// </summary>
        private static int GetImportFolderNodeId()
        {
            if (AdImportedFolderNodeId > 0)
                return AdImportedFolderNodeId;
            AdImportedFolderNodeId = Db.GetAdImportFolderNodeId();
            return AdImportedFolderNodeId;
        }

        public static string GetQuery(string adClass)
        {
            var keyKindId = AdMap.GetKeyKindId(adClass);
            string sqlFilterForClass = "";
            // Computers match any class flagged bComputer rather than one class id, so nodes of
            // every computer class are found.
            if (adClass.ToLower() == ComputerAdClass)
            {
                sqlFilterForClass = "and c.bComputer=1";
            }
            else
            {
                var keyClassId = AdMap.GetKeyClassId(adClass);
                sqlFilterForClass = string.Format("and n.lintClassId={0}", keyClassId);
            };

            // With keyKindId 0 the property join is dropped and the node name is compared.
            // Otherwise the value of the key property kind is compared, so a node lacking that
            // property cannot match in the second part.
            string query =
            @"select intNodeId, 1 Prio
from tblNode n
    join tblClass c on c.intClassId=n.lintClassId
where n.IsHidden=0 
    {0}
	and n.txtLDAPGUID in (@guid,@guid2)
union all
select intNodeId, 2 Prio
from tblNode n
    join tblClass c on c.intClassId=n.lintClassId
    {1}
where n.IsHidden=0 
    {0}
	and isnull(n.txtLDAPGUID,'')=''
    and lower(isnull({2},''))=@value
order by Prio asc";

            // sqlFilterForClass, adKindJoin, adKindValue
            return string.Format(query
                , sqlFilterForClass
                , keyKindId == 0 ? "" : "join tblProperty p on p.lintNodeId=n.intNodeId and p.lintKindId=@kindId"
                , keyKindId == 0 ? "n.txtName" : "p.txtValue");
        }

        //----------------------------------------- User -------------------------------------------------------

        public static void ProcessUser(AdObject de)
        {
            // A user is created only when its account is enabled, but an existing node is still
            // updated when the account is disabled.
            Log("Processing: {0}", de.Path);

            if (de == null)
                throw new Exception("de == null");

            if (FlatImport && AD.GetSinkLevel(de) > InitialSinkLevel + 1)
            {
                Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", InitialSinkLevel, AD.GetSinkLevel(de));
                return;
            }

            // check if account is disabled (2 = ACCOUNTDISABLE flag)
            bool accountIsDisabled = false;
            try
            {
                // Tests bit value 2 of userAccountControl; if the attribute is missing or is not
                // an int, the account is treated as enabled.
                accountIsDisabled = ((int)de.Properties["userAccountControl"].Value & 2) == 2;
            }
            catch (System.Exception)
            {
                Log("Getting userAccountControl value failed.");
            }
            Log(string.Format("accountDisabled={0}", accountIsDisabled));

            // get node id of our object if exists
            int amUserId = 0;
            // The out id is 0 when no node matches; the returned flag tells whether the match came
            // from the stored GUID rather than from the name or key property.
            bool wasNodeFoundByGuid = Db.FindAmUserId(de, out amUserId);

            Log(string.Format("NodeId={0}", amUserId));
            var onlyInsert = amUserId == 0;

            // A disabled account that has no matching node is not created, and nothing is written.
            if (onlyInsert && accountIsDisabled)
                return;

            if (onlyInsert && !accountIsDisabled)
            {
                Log(string.Format("Creating new user sAmAccountName: {0}", de.Path));
                var cid = GetImportFolderNodeId();

                // Placement under the parent OU applies only when OUs are imported too; otherwise,
                // or when the parent OU has not been mapped yet, the import folder is used.
                if (ImportOu)
                {
                    if (de.Parent != null)
                    {
                        if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                        {
                            cid = MapAdGuid2NodeId[de.Parent.Guid.ToString()];
                        }
                    }
                }
                // The node is named after the cn attribute and gets the directory GUID when it is
                // created.
                amUserId = Db.CreateObject(Class.User, AD.ParamStringOrEmpty(de, "cn"), cid, de.Guid.ToString());
            }

            // The third argument of UpdateNodeProps is true for new nodes and for name matches;
            // the fourth is true only for new nodes.
            Log("Updating AM user property values...");

            // update property values
            Db.UpdateNodeProps(de, amUserId, onlyInsert || !wasNodeFoundByGuid, onlyInsert);

            // Runs whenever the lookup did not report a GUID match, so a node matched by name gets
            // the directory GUID and later runs find it by GUID.
            if (!wasNodeFoundByGuid)
            {
                Db.UpdateNodeGUID(amUserId, de.Guid.ToString());
            }
        }

        
        //------------------------------------- Computer -------------------------------------------------------
        
        public static void ProcessComputer(AdObject de)
        {
            // Follows the same steps as ProcessUser, but the node is created as Class.Computer and
            // may then be queued for error state recalculation.
            Log("Processing: {0}", de.Path);

            if (de == null)
                throw new Exception("de == null");

            if (FlatImport && AD.GetSinkLevel(de) > InitialSinkLevel + 1)
            {
                Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", InitialSinkLevel, AD.GetSinkLevel(de));
                return;
            }

            // check if account is disabled (2 = ACCOUNTDISABLE flag)
            bool accountIsDisabled = false;
            try
            {
                accountIsDisabled = ((int)de.Properties["userAccountControl"].Value & 2) == 2;
            }
            catch (System.Exception)
            {
                Log("Getting userAccountControl value failed.");
            }
            Log(string.Format("accountDisabled={0}", accountIsDisabled));

            var adGuid = de.Guid.ToString();
            Log("GUID: {0}", adGuid);

            // get node id of our object if exists
            int amComputerNodeId = 0;
            bool wasNodeFoundByGuid = Db.FindAmComputerNodeId(de, out amComputerNodeId);

            Log(string.Format("NodeId={0}", amComputerNodeId));
            var onlyInsert = amComputerNodeId == 0;

            if (onlyInsert && accountIsDisabled)
                return;

            if (onlyInsert && !accountIsDisabled)
            {
                Log(string.Format("Creating new computer: {0}", de.Path));

                var parentId = GetImportFolderNodeId();

                // As with users, the parent OU's node is used only when ImportOu is on and that OU
                // was already mapped.
                if (ImportOu)
                {
                    if (de.Parent != null)
                    {
                        if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                        {
                            parentId = MapAdGuid2NodeId[de.Parent.Guid.ToString()];
                        }
                    }
                }

                amComputerNodeId = Db.CreateObject(Class.Computer, AD.ParamStringOrEmpty(de, "cn"), parentId, adGuid);
             }

            Log("Updating AM computer property values...");

            // update property values
            Db.UpdateNodeProps(de, amComputerNodeId, onlyInsert || !wasNodeFoundByGuid, onlyInsert);

            if (!wasNodeFoundByGuid)
            {
                Db.UpdateNodeGUID(amComputerNodeId, adGuid);
            }

            if (AddToTempTable)
            {
                Db.AddComputerToTmpTable(amComputerNodeId);
            }
            // The node is queued only when one of the computer classes has mandatory properties and
            // a node exists.
            if (MandatoryProperties.ContainsKey((int)Class.ComputerSet) || MandatoryProperties.ContainsKey((int)Class.DesktopComputer) || MandatoryProperties.ContainsKey((int)Class.Computer))
            {
                // The id can be zero here only when a creation returned 0, because disabled
                // accounts with no node returned earlier.
                if (amComputerNodeId != 0)
                {
                    NodesToRecalculateErrorState.Add(amComputerNodeId);
                }                
            }

        }

        //-------------------------------------- OU ------------------------------------------------------------
        public static void ProcessOU(AdObject de)
        {
            // Unlike users and computers, OUs get no disabled check, and a new OU goes under its
            // mapped parent OU whether or not ImportOu is set.
            Log("Processing: {0}", de.Path);

            if (de == null)
                throw new Exception("de == null");

            if (FlatImport && AD.GetSinkLevel(de) > InitialSinkLevel + 1)
            {
                Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", InitialSinkLevel, AD.GetSinkLevel(de));
                return;
            }

            var adGuid = de.Guid.ToString();

            // get node id of our object if exists
            int amOuId = 0;
            bool wasNodeFoundByGuid = Db.FindAmOuId(de, out amOuId);

            Log(string.Format("NodeId={0}", amOuId));
            var onlyInsert = amOuId == 0;

            if (onlyInsert)
            {
                Log(string.Format("Creating new OU: {0}", de.Name));
                var cid = GetImportFolderNodeId();

                if (de.Parent != null)
                {
                    if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                    {
                        cid = MapAdGuid2NodeId[de.Parent.Guid.ToString()];
                    }
                }
                // OU nodes are Folder nodes named after the ou attribute.
                amOuId = Db.CreateObject(Class.Folder, AD.ParamStringOrEmpty(de, "ou"), cid, adGuid);
            }

            // save info to dictionary for query children of this OU
            MapAdGuid2NodeId[adGuid] = amOuId;

            Log("Updating AM OU property values...");

            // update property values
            Db.UpdateNodeProps(de, amOuId, onlyInsert || !wasNodeFoundByGuid, onlyInsert);

            if (!wasNodeFoundByGuid)
            {
                Db.UpdateNodeGUID(amOuId, adGuid);
            }

            // Class.Folder is the class used for OU nodes.
            if (MandatoryProperties.ContainsKey((int)Class.Folder))
            {
                NodesToRecalculateErrorState.Add(amOuId);
            }

        }

    }
}
