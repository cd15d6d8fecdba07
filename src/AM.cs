/*
 * Imports Active Directory users, computers and organizational units into a database node tree.
 * Each Process method follows the same path: in flat mode it skips objects nested too deep, looks
 * up an existing node, creates one when none is found, writes the AD property values, and stores
 * the AD GUID on a matched node. Static state is shared across calls: the import-folder id is
 * cached, OU GUIDs are mapped to node ids so later children can be placed under them, and nodes
 * whose error state needs recalculation are collected. OUs must therefore be processed before the
 * objects inside them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.DirectoryServices;

namespace Mimerex.ImportAD
{
	public class AM
	{
		public enum Class
		{
			Computer = -1,
			NULL = 0,
			Templates = 3,
			DesktopComputer = 5,
			ComputerSet = 6,
			User = 7,
			Folder = 30,
			AdLoadFolder = 34
		}

		public static bool ImportUsers = false;
		public static bool ImportComputers = false;
		public static bool ImportOu = false;

		/// <summary>
		/// True when at least one of the three object kinds is selected for import.
		/// </summary>
		public static bool ImportEnabled { get { return ImportUsers || ImportComputers || ImportOu; } }

		public static bool FlatImport = false;
		/// <summary>
		/// With flat import, an object is processed only while its sink level is at most
		/// InitialSinkLevel + 1.
		/// </summary>
		public static int InitialSinkLevel = -1; // all parts of OU tree which are deeper than folder [Our users projection] containing users will be skipped when flat import is used

		private static int AdImportedFolderNodeId = 0;
		/// <summary>
		/// Filled by ProcessOU with every OU it handles, whether found or created. ProcessUser and
		/// ProcessComputer read it to pick the parent folder.
		/// </summary>
		private static Dictionary<string, int> MapAdGuid2NodeId = new Dictionary<string, int>();
		
		private static bool AddToTempTable = false;

		public static List<int> NodesToRecalculateErrorState = new List<int>();

		/// <summary>
		/// Keyed by the int value of a Class member. ProcessComputer and ProcessOU check for these
		/// keys to decide whether to queue a node in NodesToRecalculateErrorState.
		/// </summary>
		public static Dictionary<int, List<int>> MandatoryProperties = new Dictionary<int,List<int>>();

		/// <summary>
		/// Write-only; it presets the cached import folder so GetImportFolderNodeId skips the
		/// database lookup.
		/// </summary>
		public static int ParentNodeId
		{
			set
			{
				AdImportedFolderNodeId = value;
			}
		}

		public const string UserAdClass = "user";
		public const string OuAdClass = "organizationalUnit";
		public const string ComputerAdClass = "computer";

		private static void Log(string text, params object[] args)
		{
			Program.Log(text, args);
		}
		private static void Log(string text)
		{
			Program.Log(text);
		}

		/// <summary>
		/// Only a positive id counts as cached. If the database returns 0 or less, the next call
		/// queries it again.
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
			#region SQL

			int keyKindId = AdMap.GetKeyKindId(adClass);
			string finalClause = "";
			// Computers are filtered by the class's computer flag; every other AD class is
			// filtered by its key class id.
			if (adClass.ToLower() == ComputerAdClass)
				finalClause = "and c.bComputer=1";
			else
			{
				int keyClassId = AdMap.GetKeyClassId(adClass);
				finalClause = string.Format("and n.lintClassId={0}", keyClassId);
			}

			// Because the key value is lowercased before the comparison, @value must be supplied
			// in lowercase to match.
			return string.Format(
@"select intNodeId, 1 Prio
from tblNode n
    join tblClass c on c.intClassId=n.lintClassId
where n.bolHidden=0 
    {0}
	and n.txtLDAPGUID in (@guid,@guid2)
union all
select intNodeId, 2 Prio
from tblNode n
    join tblClass c on c.intClassId=n.lintClassId
    {1}
where n.bolHidden=0 
    {0}
	and isnull(n.txtLDAPGUID,'')=''
    and lower(isnull({2},''))=@value
order by Prio asc",
								finalClause,
								keyKindId==0?"":"join tblProperty p on p.lintNodeId=n.intNodeId and p.lintKindId=@kindId",
								keyKindId==0?"n.txtName":"p.txtValue");

			#endregion
		}

		public static void ProcessUser(AdObject de)
        {
            Log("Processing: {0}", de.Path);

            if (de == null)
            {
                throw new Exception("de == null");
            }
            if (FlatImport)
            {
                // Example: with InitialSinkLevel = 2, objects at level 3 are processed and objects
                // at level 4 are skipped.
                if (AD.GetSinkLevel(de) > InitialSinkLevel + 1)
                {
                    Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", AD.GetSinkLevel(de), InitialSinkLevel);
                    return;
                }
            }

            bool accountDisabled = false;
            try
            {
                // Bit 0x2 of userAccountControl is the account-disabled flag: 514 gives disabled,
                // 512 gives enabled. If the value cannot be read or cast, the account is treated
                // as enabled.
                accountDisabled = (((int)de.Properties["userAccountControl"].Value & 0x2) == 0x2);
            }
            catch (Exception)
            {
                Log("Getting userAccountControl value failed.");
            }
            Log(string.Format("accountDisabled={0}", accountDisabled));

            int nodeId = 0;
            bool found = Db.FindAmUserId(de, out nodeId);
            Log(string.Format("NodeId={0}", nodeId));

            // When no node exists and the account is disabled, no node is created, so nodeId stays
            // 0 for the calls below.
            bool isNew = nodeId == 0;
            if (isNew)
            {
                if (!accountDisabled)
                {
                    Log(string.Format("Creating new user sAmAccountName: {0}", de.Path));

                    int parentFolderId = GetImportFolderNodeId();
                    // The parent comes from the OU map only when OUs are imported and the parent
                    // OU was processed earlier in this run; otherwise the import folder is used.
                    if (ImportOu)
                        if (de.Parent != null)
                            if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                                parentFolderId = MapAdGuid2NodeId[de.Parent.Guid.ToString()];

                    nodeId = Db.CreateObject(AM.Class.User, AD.ParamStringOrEmpty(de, "cn"), parentFolderId, de.Guid.ToString());
                }
            }
            Log("Updating AM user property values...");
            // The third argument is true when the node is new or the lookup reported no match; the
            // fourth is true only for newly created nodes.
            Db.UpdateNodeProps(de, nodeId, isNew || !found, isNew);

            if (found)
            {
                Db.UpdateNodeGUID(nodeId, de.Guid.ToString());
            }
        }

        public static void ProcessComputer(AdObject de)
        {
            Log("Processing: {0}", de.Path);

            if (de == null)
            {
                throw new Exception("de == null");
            }
            if (FlatImport)
            {
                if (AD.GetSinkLevel(de) > InitialSinkLevel + 1)
                {
                    Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", AD.GetSinkLevel(de), InitialSinkLevel);
                    return;
                }
            }

            bool accountDisabled = false;
            try
            {
                accountDisabled = (((int)de.Properties["userAccountControl"].Value & 0x2) == 0x2);
            }
            catch (Exception)
            {
                Log("Getting userAccountControl value failed.");
            }
            Log(string.Format("accountDisabled={0}", accountDisabled));

            string guid = de.Guid.ToString();
            Log("GUID: {0}", guid);

            int nodeId;
            // A computer account uses the same disabled bit as a user account.
            bool found = Db.FindAmComputerNodeId(de, out nodeId);
            Log(string.Format("NodeId={0}", nodeId));

            bool isNew = nodeId == 0;
            if (isNew)
			{                
				if (!accountDisabled)
				{
					Log(string.Format("Creating new computer: {0}", de.Path));
                    
                    int parentFolderId = GetImportFolderNodeId();
					if (ImportOu)
                        if (de.Parent != null)
                            if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                                parentFolderId = MapAdGuid2NodeId[de.Parent.Guid.ToString()];

                    nodeId = Db.CreateObject(AM.Class.Computer, AD.ParamStringOrEmpty(de, "cn"), parentFolderId, guid);
				}
			}
			Log("Updating AM computer property values...");
			Db.UpdateNodeProps(de, nodeId, isNew || !found, isNew);

            if (found)
			{
				Db.UpdateNodeGUID(nodeId, guid);
			}

			if (AddToTempTable)
				Db.AddComputerToTmpTable(nodeId);

			// The error state is recalculated only for a real node.
			if (MandatoryProperties.ContainsKey((int)Class.ComputerSet) || MandatoryProperties.ContainsKey((int)Class.DesktopComputer) || MandatoryProperties.ContainsKey((int)Class.Computer))
			{
				if (nodeId != 0)
					NodesToRecalculateErrorState.Add(nodeId);
			}
		}

		public static void ProcessOU(AdObject de)
		{
			Log("Processing: {0}", de.Path);

			if (de == null)
			{
				throw new Exception("de == null");
			}
			if (FlatImport)
			{
				if (AD.GetSinkLevel(de) > InitialSinkLevel + 1)
				{
					Log("InitialSinkLevel={0}, SinkLevel={1}, skipping object...", AD.GetSinkLevel(de), InitialSinkLevel);
					return;
				}
			}

			string guid = de.Guid.ToString();

			int nodeId;

			bool found = Db.FindAmOuId(de, out nodeId);

			Log(string.Format("NodeId={0}", nodeId));

			bool isNew = nodeId == 0;
			if (isNew)
			{               
                Log(string.Format("Creating new OU: {0}", de.Name));
                
                int parentFolderId = GetImportFolderNodeId();
                // Unlike users and computers, OU placement consults the map even when ImportOu is
                // false.
                if (de.Parent != null)
                    if (MapAdGuid2NodeId.ContainsKey(de.Parent.Guid.ToString()))
                        parentFolderId = MapAdGuid2NodeId[de.Parent.Guid.ToString()];

                nodeId = Db.CreateObject(AM.Class.Folder, AD.ParamStringOrEmpty(de, "name"), parentFolderId, guid);
			}
			// The entry is stored for both existing and new folders, so children attach to them. A
			// repeated GUID overwrites the earlier entry.
			MapAdGuid2NodeId[guid] = nodeId;

			Log("Updating AM OU property values...");
			Db.UpdateNodeProps(de, nodeId, isNew || !found, isNew);

			if (found)
			{
				Db.UpdateNodeGUID(nodeId, guid);
			}

			// Here the node id is queued without checking for zero.
			if (MandatoryProperties.ContainsKey((int)Class.Folder))			
				NodesToRecalculateErrorState.Add(nodeId);
					
		}
	}
}
