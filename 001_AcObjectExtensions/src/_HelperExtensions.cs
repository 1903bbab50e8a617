/*
 * Two extension helpers that copy Teigha object-id containers into new standard collections, one
 * upper-casing dictionary keys and one turning an ObjectIdCollection into a List.
 */
using System;
using System.Collections.Generic;
using Teigha.DatabaseServices;

namespace AcObjectExtensions
{
    static class _HelperExtensions
    {
        internal static Dictionary<String, ObjectId> dtKeyToUpper(this Dictionary<String, ObjectId> _InputDictionary)
        {
            Dictionary<String, ObjectId> returnDic = new Dictionary<string, ObjectId>();
            foreach (KeyValuePair<String, ObjectId> pair in _InputDictionary)
            {
                // Keys differing only by case collide here, so "Layer" and "LAYER" both become
                // "LAYER" and the second Add throws ArgumentException.
                returnDic.Add(pair.Key.ToUpper(), pair.Value);
            }
            return returnDic;
        }
        internal static List<ObjectId> dtToList(this ObjectIdCollection _oids)
        {
            List<ObjectId> returnList = new List<ObjectId>();
            // Items are appended in the collection's enumeration order, so the list keeps that
            // order.
            foreach (ObjectId oid in _oids)
            {
                returnList.Add(oid);
            }
            return returnList;
        }


    }
}
