using System;
using System.Collections.Generic;

namespace Mimerex.ImportAD
{
    class AdMap
    {
        static Dictionary<string, string> MapKeyAdClass2AdAttr;
        static Dictionary<string, int> MapKeyAdClass2KindId;
        static Dictionary<string, int> MapKeyAdClass2ClassId;

        private static void Load()
        {
            // All three maps are filled together from the database on first use. Later changes in
            // the database are not seen during the run.
            Db.LoadAdMap(out MapKeyAdClass2AdAttr, out MapKeyAdClass2ClassId, out MapKeyAdClass2KindId);
        }

        public static string GetKeyAttr(string adClass)
        {
            if (MapKeyAdClass2AdAttr == null) { Load(); }
            if (MapKeyAdClass2AdAttr.ContainsKey(adClass)) { return MapKeyAdClass2AdAttr[adClass]; }
            // An unmapped class is treated as a hard error here, while GetKeyKindId returns -1 for
            // one.
            throw new Exception($"AdMap: no key AD attribute for AdClass: {adClass}");
        }

        /// <summary>
        /// Gets kind_id for AD Class. Kind_id is only correlation tool between AD_MAP and AD_STRUCTURE. 
        /// </summary>
        /// <param name="adClass"></param>
        /// <returns>kind_id or -1</returns>
        public static int GetKeyKindId(string adClass)
        {
            if (MapKeyAdClass2KindId == null) { Load(); }
            if (MapKeyAdClass2KindId.ContainsKey(adClass)) { return MapKeyAdClass2KindId[adClass]; }
            return -1;
        }

        /// <summary>
        /// Gets class_id for AD Class. Class_id is correlation tool between AD_MAP and [kls_user] or [kls_role] tables. 
        /// </summary>
        /// <param name="adClass"></param>
        /// <returns></returns>
        public static int GetKeyClassId(string adClass)
        {
            if (MapKeyAdClass2ClassId == null) { Load(); }
            if (MapKeyAdClass2ClassId.ContainsKey(adClass)) { return MapKeyAdClass2ClassId[adClass]; }
            throw new Exception($"AdMap: no key class for AdClass: {adClass}");
        }
    }
}
