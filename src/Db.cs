using System;
using System.Collections.Generic;
using System.Data.SqlClient;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// The product database: Administration (persons, roles, members) and AM (nodes, properties).
    /// Every value goes in as a parameter.
    /// </summary>
    static class Db
    {
        public static string ConString = null;

        // The database version setting this build needs
        const string RequiredDatabaseVersion = "1.0";

        #region Helpers

        /// <summary>
        /// Runs one command; args are pairs of parameter name and value (null goes in as NULL).
        /// </summary>
        static T Run<T>(string sql, object[] args, Func<SqlCommand, T> run)
        {
            using (var con = new SqlConnection(ConString))
            {
                con.Open();
                using (var cmd = new SqlCommand(sql, con))
                {
                    for (int i = 0; i < args.Length; i += 2)
                        cmd.Parameters.AddWithValue((string)args[i], args[i + 1] ?? DBNull.Value);
                    return run(cmd);
                }
            }
        }

        static int Execute(string sql, params object[] args)
        {
            return Run(sql, args, cmd => cmd.ExecuteNonQuery());
        }

        /// <summary>
        /// First column of the first row, null when there is none or it is NULL.
        /// </summary>
        static object Scalar(string sql, params object[] args)
        {
            var ret = Run(sql, args, cmd => cmd.ExecuteScalar());
            return ret == DBNull.Value ? null : ret;
        }

        /// <summary>
        /// All rows, NULL values as null.
        /// </summary>
        static List<object[]> Rows(string sql, params object[] args)
        {
            return Run(sql, args, cmd =>
            {
                var rows = new List<object[]>();
                using (var reader = cmd.ExecuteReader())
                    while (reader.Read())
                    {
                        var row = new object[reader.FieldCount];
                        for (int i = 0; i < row.Length; i++)
                            row[i] = reader.IsDBNull(i) ? null : reader[i];
                        rows.Add(row);
                    }
                return rows;
            });
        }

        static string GetSetting(string name)
        {
            return (string)Scalar("select txtValue from tblSetting where txtName=@name", "@name", name);
        }

        private static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }
        private static void Log(string text)
        {
            Program.Log(text);
        }

        #endregion

        #region Settings

        public static bool IsCorrectDatabaseVersion(out string error)
        {
            string version = GetSetting("DatabaseVersion");
            error = version == RequiredDatabaseVersion ? null :
                string.Format("Error: Database version is '{0}', this program needs '{1}'.", version, RequiredDatabaseVersion);
            return error == null;
        }

        public static string[] GetPersonNamePattern()
        {
            return (GetSetting("PersonNamePattern") ?? "").Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public static bool IsSetPersonManagersSettingsEnabled()
        {
            return GetSetting("SetPersonManagers") == "1";
        }

        public static bool IsResolveForeignSecurityPrincipalsEnabled()
        {
            return GetSetting("ResolveForeignSecurityPrincipals") == "1";
        }

        #endregion

        #region Nodes

        /// <summary>
        /// The node of class AdLoadFolder, created at the top when missing.
        /// </summary>
        public static int GetAdImportFolderNodeId()
        {
            object id = Scalar("select min(intNodeId) from tblNode where lintClassId=@classId and bolHidden=0", "@classId", (int)AM.Class.AdLoadFolder);
            if (id != null) return Convert.ToInt32(id);
            return CreateObject(AM.Class.AdLoadFolder, "AD import", 0, null);
        }

        /// <summary>
        /// Inserts a node; parentId 0 puts it at the top.
        /// </summary>
        public static int CreateObject(AM.Class cls, string name, int parentId, string guid)
        {
            Log("Creating {0} '{1}' under {2}", cls, name, parentId);
            return Convert.ToInt32(Scalar(
                "insert into tblNode (lintClassId, lintParentId, txtName, txtLDAPGUID) values (@classId, @parentId, @name, @guid); select scope_identity()",
                "@classId", (int)cls, "@parentId", parentId > 0 ? (object)parentId : null, "@name", name, "@guid", guid));
        }

        #endregion

        #region Administration

        /// <summary>
        /// Finds the person (node of class User and its kls_user row) by GUID, else creates it in
        /// the AD import folder; then writes its AD values.
        /// </summary>
        public static int ProcessUser(AdObject de)
        {
            string guid = de.Guid.ToString();
            string login = AD.GetNetbiosDomainName(de) + "\\" + Convert.ToString(de.Properties["sAMAccountName"].Value);
            object found = Scalar("select min(intNodeId) from tblNode where lintClassId=@classId and bolHidden=0 and lower(txtLDAPGUID)=lower(@guid)",
                "@classId", (int)AM.Class.User, "@guid", guid);
            int id = found == null ? CreateObject(AM.Class.User, Convert.ToString(de.Properties["cn"].Value), GetAdImportFolderNodeId(), guid) : Convert.ToInt32(found);
            Log("Person {0} '{1}' ({2})", id, login, found == null ? "new" : "found");

            Execute("insert into kls_user (intUserId) select @id where not exists (select 1 from kls_user where intUserId=@id)", "@id", id);
            Execute(@"update kls_user set txtLogin=@login, txtName=@name, txtMail=@mail, intLCID=@lcid, bolDisabled=@disabled,
    txtSID=@sid, txtDN=@dn, bolRemoved=0 where intUserId=@id",
                "@login", login, "@name", de.PersonName, "@mail", de.Properties["mail"].Value as string, "@lcid", de.LCID,
                "@disabled", de.AccountIsDisabled ? 1 : 0, "@sid", de.SID, "@dn", de.DistinguishedName, "@id", id);

            WriteUserMap(de, id);

            if (Program.ImportPortraits)
            {
                byte[] portrait = de.Portrait;
                string hash = de.PortraitHash;
                if (hash != (string)Scalar("select txtPortraitHash from kls_user where intUserId=@id", "@id", id))
                {
                    Log("Writing portrait ({0} bytes)", portrait == null ? 0 : portrait.Length);
                    // A NULL parameter would go in as text, which SQL Server won't put in a binary column
                    Execute("update kls_user set imgPortrait=" + (portrait == null ? "null" : "@img") + ", txtPortraitHash=@hash where intUserId=@id",
                        "@img", portrait, "@hash", hash, "@id", id);
                }
            }
            return id;
        }

        /// <summary>
        /// Writes the /usermap targets in their order: a later value for the same target wins,
        /// except that a missing AD attribute keeps an earlier value (a constant default).
        /// </summary>
        static void WriteUserMap(AdObject de, int id)
        {
            var map = Program.CmdLine[Util.CmdParam.UserMap];
            if (!map.IsPresent) return;
            var values = new Dictionary<string, string>();
            foreach (string item in map.Values)
            {
                int eq = item.IndexOf('=');
                if (eq < 0) continue;
                string target = item.Substring(0, eq), prop = item.Substring(eq + 1);
                string value = prop.StartsWith("'") ? prop.Trim('\'') :
                    prop.StartsWith("AD.") ? AD.ParamStringOrNull(de, prop.Substring(3)) as string : null;
                if (value != null || !values.ContainsKey(target)) values[target] = value;
            }
            foreach (var kv in values)
            {
                Log("Usermap {0}='{1}'", kv.Key, kv.Value);
                if (kv.Key == "Company" || kv.Key == "PersonalNumber")
                    Execute("update kls_user set txt" + kv.Key + "=@value where intUserId=@id", "@value", kv.Value, "@id", id);
                else if (kv.Key.StartsWith("@tPersonCust."))
                {
                    string custItem = kv.Key.Substring("@tPersonCust.".Length);
                    Execute("delete from tPersonCust where lintPersonId=@id and lower(txtItem)=lower(@item)", "@id", id, "@item", custItem);
                    if (kv.Value != null)
                        Execute("insert into tPersonCust (lintPersonId, txtItem, txtValue) values (@id, @item, @value)", "@id", id, "@item", custItem, "@value", kv.Value);
                }
            }
        }

        /// <summary>
        /// Finds the role by SID, else creates it; writes its name.
        /// </summary>
        public static int ProcessRole(AdObject de)
        {
            string name = Convert.ToString(de.Properties["cn"].Value);
            object found = Scalar("select min(intRoleId) from kls_role where lower(txtSID)=lower(@sid)", "@sid", de.SID);
            Log("Role '{0}' {1}", name, de.SID);
            if (found == null)
                return Convert.ToInt32(Scalar("insert into kls_role (txtName, txtSID) values (@name, @sid); select scope_identity()", "@name", name, "@sid", de.SID));
            Execute("update kls_role set txtName=@name where intRoleId=@id", "@name", name, "@id", found);
            return Convert.ToInt32(found);
        }

        public static void SetRoleMemberUsers(int roleId, List<int> users)
        {
            SetMembers("kls_role_user", "lintUserId", roleId, users);
        }

        public static void SetRoleMemberGroups(int roleId, List<int> roles)
        {
            SetMembers("kls_role_role", "lintMemberRoleId", roleId, roles);
        }

        /// <summary>
        /// Replaces the role's direct members in the table with the list (0 ids left out).
        /// </summary>
        static void SetMembers(string table, string column, int roleId, List<int> members)
        {
            var set = new HashSet<int>(members);
            set.Remove(0);
            Log("Role {0}: {1} members in {2}", roleId, set.Count, table);
            Execute("delete from " + table + " where lintRoleId=@roleId", "@roleId", roleId);
            foreach (int member in set)
                Execute("insert into " + table + " (lintRoleId, " + column + ") values (@roleId, @member)", "@roleId", roleId, "@member", member);
        }

        /// <summary>
        /// AD-imported persons (node with a GUID) whose GUID was not imported in this run are
        /// marked removed.
        /// </summary>
        public static void RemoveOldUsers(Dictionary<string, int> processed)
        {
            var guids = new HashSet<string>(processed.Keys, StringComparer.OrdinalIgnoreCase);
            foreach (var row in Rows(@"select u.intUserId, n.txtLDAPGUID from kls_user u join tblNode n on n.intNodeId=u.intUserId
where u.bolRemoved=0 and isnull(n.txtLDAPGUID,'')<>''"))
            {
                if (guids.Contains((string)row[1])) continue;
                Log("Removing person {0} ({1})", row[0], row[1]);
                Execute("update kls_user set bolRemoved=1 where intUserId=@id", "@id", row[0]);
            }
        }

        /// <summary>
        /// Person id → manager DN: links each person to the person with that DN (null clears).
        /// </summary>
        public static void SetPersonManagers(Dictionary<int, string> managers)
        {
            foreach (var kv in managers)
            {
                if (kv.Key == 0) continue;
                object managerId = kv.Value == null ? null :
                    Scalar("select min(intUserId) from kls_user where lower(txtDN)=lower(@dn) and bolRemoved=0", "@dn", kv.Value);
                Log("Person {0}: manager {1} ({2})", kv.Key, managerId ?? "none", kv.Value);
                Execute("update kls_user set lintManagerId=@managerId where intUserId=@id", "@managerId", managerId, "@id", kv.Key);
            }
        }

        /// <summary>
        /// Rebuilds kls_user_manager: each person's managers at every level (a cycle ends).
        /// </summary>
        public static void UpdatePersonManagerCache()
        {
            Execute(@"delete from kls_user_manager;
insert into kls_user_manager (lintUserId, lintManagerId, intLevel)
select intUserId, lintManagerId, 1 from kls_user where lintManagerId is not null and bolRemoved=0");
            for (int level = 2; ; level++)
                if (Execute(@"insert into kls_user_manager (lintUserId, lintManagerId, intLevel)
select distinct c.lintUserId, u.lintManagerId, @level from kls_user_manager c join kls_user u on u.intUserId=c.lintManagerId
where c.intLevel=@prev and u.lintManagerId is not null and u.lintManagerId<>c.lintUserId
    and not exists (select 1 from kls_user_manager x where x.lintUserId=c.lintUserId and x.lintManagerId=u.lintManagerId)",
                    "@level", level, "@prev", level - 1) == 0)
                    break;
        }

        /// <summary>
        /// The Everyone role gets every person not removed as its direct members.
        /// </summary>
        public static void AddAllUsersToRegisteredUsersGroup()
        {
            Execute(@"delete from kls_role_user where lintRoleId in (select intRoleId from kls_role where bolEveryone=1);
insert into kls_role_user (lintRoleId, lintUserId)
select r.intRoleId, u.intUserId from kls_role r, kls_user u where r.bolEveryone=1 and u.bolRemoved=0");
        }

        /// <summary>
        /// Rebuilds kls_role_user_all: direct members not removed, then members of member roles,
        /// until nothing is added (a cycle ends).
        /// </summary>
        public static void UpdateGroupInGroupMembership()
        {
            Execute(@"delete from kls_role_user_all;
insert into kls_role_user_all (lintRoleId, lintUserId)
select m.lintRoleId, m.lintUserId from kls_role_user m join kls_user u on u.intUserId=m.lintUserId where u.bolRemoved=0");
            while (Execute(@"insert into kls_role_user_all (lintRoleId, lintUserId)
select distinct rr.lintRoleId, a.lintUserId from kls_role_role rr join kls_role_user_all a on a.lintRoleId=rr.lintMemberRoleId
where not exists (select 1 from kls_role_user_all x where x.lintRoleId=rr.lintRoleId and x.lintUserId=a.lintUserId)") > 0) { }
        }

        /// <summary>
        /// Rebuilds kls_section_right_cache: each person's highest right on each section through
        /// the roles the person is effectively in.
        /// </summary>
        public static void UpdateSectionsRightsCache()
        {
            Execute(@"delete from kls_section_right_cache;
insert into kls_section_right_cache (lintSectionId, lintUserId, intRight)
select r.lintSectionId, a.lintUserId, max(r.intRight) from kls_section_right r
    join kls_role_user_all a on a.lintRoleId=r.lintRoleId
group by r.lintSectionId, a.lintUserId");
        }

        #endregion

        #region AM

        // AD_STRUCTURE rows, loaded once by FillPropertyMap
        static List<(string AdClass, string Attr, int KindId, string Type, bool FullOnly)> PropertyMap =
            new List<(string, string, int, string, bool)>();

        public static void FillPropertyMap()
        {
            PropertyMap.Clear();
            foreach (var r in Rows("select txtAdClass, txtAdAttr, lintKindId, txtType, bolFullOnly from AD_STRUCTURE"))
                PropertyMap.Add(((string)r[0], (string)r[1], Convert.ToInt32(r[2]), (string)r[3], Convert.ToInt32(r[4]) == 1));
            Log("{0} AD_STRUCTURE rows", PropertyMap.Count);
        }

        /// <summary>
        /// Class id -> the kinds every node of that class must have a value of.
        /// </summary>
        public static void MapMandatoryProperties(out Dictionary<int, List<int>> map)
        {
            map = new Dictionary<int, List<int>>();
            foreach (var r in Rows("select lintClassId, lintKindId from tblMandatoryKind"))
            {
                int classId = Convert.ToInt32(r[0]);
                if (!map.ContainsKey(classId)) map[classId] = new List<int>();
                map[classId].Add(Convert.ToInt32(r[1]));
            }
        }

        /// <summary>
        /// AD_MAP by AD class name (any case): key attribute, class id, key kind id (0: the node name).
        /// </summary>
        public static void LoadAdMap(out Dictionary<string, string> attr, out Dictionary<string, int> classId, out Dictionary<string, int> kindId)
        {
            attr = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            classId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            kindId = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in Rows("select txtAdClass, txtAdAttr, lintClassId, lintKindId from AD_MAP"))
            {
                string adClass = (string)r[0];
                attr[adClass] = (string)r[1];
                classId[adClass] = Convert.ToInt32(r[2]);
                kindId[adClass] = Convert.ToInt32(r[3]);
            }
        }

        public static bool FindAmUserId(AdObject de, out int nodeId)
        {
            return FindAmNode(de, AM.UserAdClass, out nodeId);
        }

        public static bool FindAmComputerNodeId(AdObject de, out int nodeId)
        {
            return FindAmNode(de, AM.ComputerAdClass, out nodeId);
        }

        public static bool FindAmOuId(AdObject de, out int nodeId)
        {
            return FindAmNode(de, AM.OuAdClass, out nodeId);
        }

        /// <summary>
        /// The node holding the object's GUID (as this program writes it, or braced upper-case),
        /// else a node without GUID whose key (AD_MAP) equals the object's key attribute in any case.
        /// </summary>
        static bool FindAmNode(AdObject de, string adClass, out int nodeId)
        {
            string key = AD.ParamStringOrEmpty(de, AdMap.GetKeyAttr(adClass)).ToLower();
            var rows = Rows(AM.GetQuery(adClass), "@guid", de.Guid.ToString(), "@guid2", de.Guid.ToString("B").ToUpper(),
                "@kindId", AdMap.GetKeyKindId(adClass), "@value", key.Length > 0 ? key : null); // an empty key matches nothing
            nodeId = rows.Count > 0 ? Convert.ToInt32(rows[0][0]) : 0;
            Log("{0} '{1}': node {2}", adClass, key, nodeId);
            return nodeId != 0;
        }

        /// <summary>
        /// Writes the AD_STRUCTURE attributes of the object's AD class as the node's property values;
        /// rows marked full-only only when allProps. A missing value removes the property.
        /// isNew: the node has no properties yet.
        /// </summary>
        public static void UpdateNodeProps(AdObject de, int nodeId, bool allProps, bool isNew)
        {
            if (nodeId == 0) return;
            foreach (var p in PropertyMap)
            {
                if (!p.AdClass.Equals(de.SchemaClassName, StringComparison.OrdinalIgnoreCase) || (p.FullOnly && !allProps))
                    continue;
                object value = ReadValue(de, p.Attr, p.Type) ?? DBNull.Value;
                Log("{0} -> kind {1}: {2}", p.Attr, p.KindId, value);
                if (value == DBNull.Value)
                {
                    if (!isNew)
                        Execute("delete from tblProperty where lintNodeId=@nodeId and lintKindId=@kindId", "@nodeId", nodeId, "@kindId", p.KindId);
                    continue;
                }
                // Dates and images have their own columns, everything else goes in as invariant text.
                // Only that column gets a parameter: SQL Server won't take an untyped NULL for varbinary.
                string column = value is DateTime ? "dtmValue" : value is byte[] ? "imgValue" : "txtValue";
                if (column == "txtValue")
                    value = value is bool b ? (b ? "1" : "0") : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                string set = "txtValue=null, dtmValue=null, imgValue=null".Replace(column + "=null", column + "=@value");
                var args = new object[] { "@nodeId", nodeId, "@kindId", p.KindId, "@value", value };
                if (isNew || Execute("update tblProperty set " + set + " where lintNodeId=@nodeId and lintKindId=@kindId", args) == 0)
                    Execute("insert into tblProperty (lintNodeId, lintKindId, " + column + ") values (@nodeId, @kindId, @value)", args);
            }
        }

        static object ReadValue(AdObject de, string attr, string type)
        {
            switch (type.ToLower())
            {
                case "int": return AD.ParamIntOrNull(de, attr);
                case "float": return AD.ParamFloatOrNull(de, attr);
                case "bool": return AD.ParamBoolOrNull(de, attr);
                case "date": return AD.ParamDateTimeOrNull(de, attr, AD.DateTimeFormat);
                case "largeintdate": return AD.ParamDateTimeOrNullLargeInteger(de, attr);
                case "image": return AD.ParamImgOrNull(de, attr);
                default: return AD.ParamStringOrNull(de, attr);
            }
        }

        public static void UpdateNodeGUID(int nodeId, string guid)
        {
            Execute("update tblNode set txtLDAPGUID=@guid where intNodeId=@nodeId", "@guid", guid, "@nodeId", nodeId);
        }

        public static void AddComputerToTmpTable(int nodeId)
        {
            Execute("insert into tmpComputer (lintNodeId) values (@nodeId)", "@nodeId", nodeId);
        }

        /// <summary>
        /// Sets bolAlert on each node whose class has a mandatory kind (tblMandatoryKind) without a
        /// value, clears it otherwise; allNodes: every node, not only the listed ones.
        /// </summary>
        public static void CalculateRequiredPropertyAlert(List<int> nodes, bool allNodes)
        {
            const string sql = @"update tblNode set bolAlert=case when exists (select 1 from tblMandatoryKind m
    where m.lintClassId=tblNode.lintClassId and not exists (select 1 from tblProperty p
        where p.lintNodeId=tblNode.intNodeId and p.lintKindId=m.lintKindId)) then 1 else 0 end";
            if (allNodes)
                Execute(sql);
            else
                foreach (int nodeId in new HashSet<int>(nodes))
                    Execute(sql + " where intNodeId=@nodeId", "@nodeId", nodeId);
            Log("Alerts recalculated for {0}", allNodes ? "all nodes" : nodes.Count + " nodes");
        }

        #endregion
    }
}
