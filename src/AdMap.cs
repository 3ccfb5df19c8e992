/*
 * Looks up, for an AD object category, the attribute that holds its key, its class id and its kind
 * id. The three maps are read from the database on first use. GetKeyAttr and GetKeyClassId throw
 * for an unmapped category, while GetKeyKindId returns -1.
 */
using System;
using System.Collections.Generic;

namespace Mimerex.ImportAD
{
  internal class AdMap
  {
    /// <summary>
    /// Maps AD ObjectCategory to AD Attribute for Key (Name) of this Object
    /// </summary>
    static Dictionary<string, string> MapKeyAdClass2AdAttr = null;

    /// <summary>
    /// Maps AD ObjectCategory to Kind Id
    /// </summary>
    static Dictionary<string, int> MapKeyAdClass2KindId = null;

    /// <summary>
    /// Maps AD ObjectCategory to Class Id
    /// </summary>
    static Dictionary<string, int> MapKeyAdClass2ClassId = null;
    
    /// <summary>
    /// One load fills all three maps. Each getter checks only its own map, so a map left null after
    /// a load triggers another load on that getter's next call.
    /// </summary>
    static void Load()
    {
      Db.LoadAdMap(out MapKeyAdClass2AdAttr, out MapKeyAdClass2ClassId, out MapKeyAdClass2KindId);
    }

    public static string GetKeyAttr(string adClass)
    {
      if (MapKeyAdClass2AdAttr == null)
      {
        Load();
      }
      if (MapKeyAdClass2AdAttr.ContainsKey(adClass))
      {
        return MapKeyAdClass2AdAttr[adClass];
      }
      else
      {
        throw new Exception(string.Format("AdMap: no key AD attribute for AdClass: {0}", adClass) );
      }
    }

    public static int GetKeyKindId(string adClass)
    {
      if (MapKeyAdClass2KindId == null)
      {
        Load();
      }
      if (MapKeyAdClass2KindId.ContainsKey(adClass))
      {
        return MapKeyAdClass2KindId[adClass];
      }
      else
      {
        // -1 = no kind
        return -1;
      }
    }

    public static int GetKeyClassId(string adClass)
    {
      if (MapKeyAdClass2ClassId == null)
      {
        Load();
      }
      if (MapKeyAdClass2ClassId.ContainsKey(adClass))
      {
        return MapKeyAdClass2ClassId[adClass];
      }
      else
      {
        throw new Exception(string.Format("AdMap: no key class for AdClass: {0}", adClass));
      }
    }
  }
}
