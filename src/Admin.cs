/*
 * Writes imported directory objects to the database through Db. ProcessUser and ProcessGroup store
 * each object and keep the returned id in static dictionaries, so an object met again reuses its
 * id. ProcessGroupMembers gathers a group's primary and listed members, recursing into nested
 * groups, then replaces the role's stored membership. Manager DNs are collected while users are
 * processed and written later by UpdateManagers, and RemoveOldUsers hands the processed-user set
 * to Db. For an OU import, call SetStartingOuPath before processing so members outside the OU can
 * be filtered.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace Mimerex.ImportAD
{
    /// <summary>
    /// All state is static and accumulates over the whole run.
    /// </summary>
    public static class Admin
    {
        /// <summary>
        /// Insert or update system object for User
        /// </summary>
        /// <param name="de"></param>
        /// <returns>[system_id]</returns>
        public static int ProcessUser(AdObject de)
        {
            // With import disabled nothing is written or cached, and 0 is returned as the id.
            if (!Admin.ImportEnabled)
                return 0;

            Log("Processing: {0}", de.Path);

            // Users are deduplicated by objectGUID string, groups by SID.
            var guid = de.Guid.ToString();
            if (ProcessedUsers.ContainsKey(guid))
            {
                Log("This User was processed before...returning.");
                return ProcessedUsers[guid];
            }
            else
            {
                int personId = Db.ProcessUser(de);
                ProcessedUsers.Add(guid, personId);

                // Process Manager
                if (Db.IsSetPersonManagersSettingsEnabled())
                {
                    // The manager is stored per person as its DN, or null, and written in one
                    // batch by UpdateManagers after processing.
                    object managerDn = de.Properties["manager"].Value;
                    if (managerDn != null)
                    {
                        // Dictionary.Add throws if this personId is already present.
                        Managers.Add(personId, managerDn.ToString());
                    }
                    else
                    {
                        Managers.Add(personId, null);
                    }
                }

                // Profile completness monitoring
                if (AM.MandatoryProperties.ContainsKey((int)AM.Class.User))
                {
                    AM.NodesToRecalculateErrorState.Add(personId);
                }

                Log("------------ Return ---------------------");
                return personId;
            }
        }

        public static int ProcessGroup(AdObject de)
        {
            Log("Processing: {0}", de.Path);

            // Keyed by SID string, so the same group reached through different paths is stored
            // once.
            if (ProcessedGroups.ContainsKey(de.SID))
            {
                Log("This Group was processed before...returning.");
                return ProcessedGroups[de.SID];
            }

            int groupId = Db.ProcessRole(de);

            // Save process
            ProcessedGroups.Add(de.SID, groupId);
            
            // The group's id was cached before its members are walked. A group nested in itself,
            // directly or through others, therefore returns the cached id instead of recursing
            // without end.
            ProcessGroupMembers(groupId, de);
            
          
            Log("------------ Return ---------------------");
            return groupId;
        }

        /// <summary>
        /// Collects member user ids and role ids, then replaces the stored membership of roleId
        /// with both lists.
        /// </summary>
        public static void ProcessGroupMembers(int roleId, AdObject group)
        {
            Log("Processing: {0}", group.Path);

            List<int> memberUsers = new List<int>();
            List<int> memberRoles = new List<int>();

            // Getting primary members
            Log("Searching for primary users...");
            // Users whose primary group is this one are linked by primaryGroupID equal to the
            // group's RID rather than listed in member. A subtree search from the domain root
            // finds them.
            var pusers = AD.SearchObjects(new AdObject(AD.GetAdRootPath(group), AD.UserName, AD.UserPswd),
                string.Format("(&(objectCategory=user)(primaryGroupID={0}))", group.RID));

            Log("Found {0} primary users.", pusers.Count);

            // Getting members
            foreach (var item in pusers)
            {
                Log("Processing primary user '{0}'", item);
                AdObject user = new AdObject(item, AD.UserName, AD.UserPswd);

                // Skip object that belongs outside of imported OU
                if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(user))
                {
                    // Applies only to OU imports when IncludeOutsideGroups is false.
                    Log("Member user is outside OU and 'outsidegroups' option not present, skipping...");
                    continue;
                }

                var userId = ProcessUser(user);
                memberUsers.Add(userId);
            }

            // Searching for members
            Log("Searching for members...");
            // Members come back as ADsPaths and may be users, groups, foreign security principals,
            // computers or other classes.
            List<string> members = AD.GetGroupMembers(group);
            Log("Found {0} members.", members.Count);

            // Getting members
            foreach (var member in members)
            {
                AdObject memberObj = new AdObject(member, AD.UserName, AD.UserPswd);

                AdObject.AdClass memberClass = AdObject.AdClass.Unknown;
                try
                {
                    // Reading Class binds the member. ERROR_DS_CANT_FIND_EXPECTED_NC is reported
                    // and the member skipped; any other COM error propagates.
                    memberClass = memberObj.Class;
                }
                catch (DirectoryServicesCOMException ex)
                {
                    if (ex.ExtendedError == (int)ExtendedError.ERROR_DS_CANT_FIND_EXPECTED_NC)
                    {
                        Program.WriteYellowLine(string.Format("Can't read object \"{0}\"", member));
                        continue;
                    }
                    else
                        throw;
                }

                // Check if it is FSP and try to resolve it.
                if (memberClass == AdObject.AdClass.ForeignSecurityPrincipal)
                {
                    Log("Memeber is Foreign Security Principal (FSP)");
                    AdObject origFsp = memberObj;
                    // Resolution swaps memberObj for the object the FSP points to. Only Resolved
                    // goes on to the class switch, and every other result skips the member.
                    switch (ForeignSecurityPrincipal.Resolve(origFsp, out memberObj))
                    {
                        case ForeignSecurityPrincipal.ResolveResult.Skipped:
                            Program.WriteYellowLine($"Warning: Skipped ForeignSecurityPrincipal \"{origFsp.Path}\" (due settings).");
                            continue;
                        case ForeignSecurityPrincipal.ResolveResult.NotFound:
                            Program.WriteYellowLine($"Warning: Skipped nonexisting ForeignSecurityPrincipal \"{origFsp.Path}\".");
                            continue;
                        case ForeignSecurityPrincipal.ResolveResult.Ignored:
                            // Ignore FSP without warning
                            Log("FSP was ignored");
                            continue;
                        case ForeignSecurityPrincipal.ResolveResult.UnknownDomain:
                            // Domain lookup failed
                            Program.WriteYellowLine("Warning: Unknown domain for FSP: " + origFsp.Path + ". FSP was skipped.");
                            Log("FSP - unknown domain");
                            continue;
                        case ForeignSecurityPrincipal.ResolveResult.Resolved:
                            memberClass = memberObj.Class;
                            break;
                        default:
                            Program.WriteYellowLine($"Warning: Skipped ForeignSecurityPrincipal \"{origFsp.Path}\" (unknown resolution result).");
                            continue;
                    }
                }

                // By now memberObj may be the object a foreign security principal resolved to, so
                // the switch uses its class.
                Log("Processing member '{0}': {1}", memberObj.SchemaClassName, member);
                // Only users and groups are stored; computers, containers and unknown classes fall
                // through.
                switch (memberClass)
                {
                    case AdObject.AdClass.User:
                        // Skip object that belongs outside of imported OU
                        if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(memberObj))
                        {
                            Log("Member user is outside OU and 'outsidegroups' option not present, skipping...");
                            continue;
                        }

                        var userId = ProcessUser(memberObj);
                        memberUsers.Add(userId);
                        break;

                    // Groups are filtered like users, then recurse through ProcessGroup, which
                    // caches before walking members.
                    case AdObject.AdClass.Group:
                        // Skip object that belongs outside of imported OU
                        if (AD.SelectedPathType == AD.ImportType.Ou && !IncludeOutsideGroups && !ObjectInsideImportedOu(memberObj))
                        {
                            Log("Member group is outside OU and 'outsidegroups' option not present, skipping...");
                            continue;
                        }

                        var groupId = ProcessGroup(memberObj);
                        memberRoles.Add(groupId);
                        break;                   
                }
            }
            // Written after the walk, so the lists also include users found through
            // primaryGroupID.
            Db.SetRoleMemberUsers(roleId, memberUsers);
            Db.SetRoleMemberGroups(roleId, memberRoles);
            Log("------------ Return ---------------------");
        }

        static bool ObjectInsideImportedOu(AdObject obj)
        {
            return obj.Path.ToLower().IndexOf(StartingOuPath) > 0;
        }

        internal static void RemoveOldUsers()
        {
            // Passes every user processed this run, keyed by GUID.
            Db.RemoveOldUsers(ProcessedUsers);
        }

        internal static void SetStartingOuPath(AdObject ou)
        {
            StartingOuPath = ou.Path.Substring(ou.Path.LastIndexOf('/') + 1).ToLower();
        }

        /// <summary>
        /// Update manager
        /// </summary>
        internal static void UpdateManagers()
        {
            // Manager links are stored before the cache update call.
            Db.SetPersonManagers(Managers);
            Db.UpdatePersonManagerCache();
        }


        public static bool ImportPortraits = true;
        /// <summary>
        /// While false, ProcessUser returns 0 without writing anything.
        /// </summary>
        public static bool ImportEnabled = false;
        public static bool RemoveUsers = false;

        /// <summary>
        /// Read only when SelectedPathType is Ou; when true, members outside the OU are processed
        /// too.
        /// </summary>
        public static bool IncludeOutsideGroups = false;
        static string StartingOuPath = "";

        /// <summary>
        /// Maps a GUID string to a person id; also the set RemoveOldUsers hands to Db.
        /// </summary>
        static Dictionary<string, int> ProcessedUsers = new Dictionary<string, int>();
        /// <summary>
        /// Maps a SID string to a role id.
        /// </summary>
        static Dictionary<string, int> ProcessedGroups = new Dictionary<string, int>();
        /// <summary>
        /// Maps a person id to a manager DN, or to null when the user has no manager.
        /// </summary>
        static Dictionary<int, string> Managers = new Dictionary<int, string>();

        /// <summary>
        /// Both overloads forward to Program.Log.
        /// </summary>
        private static void Log(string text, params object[] args)
        {
            Program.Log(text, args);
        }

        private static void Log(string text)
        {
            Program.Log(text);
        }

    }
}
