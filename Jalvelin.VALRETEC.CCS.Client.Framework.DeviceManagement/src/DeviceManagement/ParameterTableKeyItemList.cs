/*
 * Holds the key items that identify one parameter-table row. Lists of these are ordered by their
 * first key item, so they can be sorted, and ToString gives a compact text form.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement
{
    public class ParameterTableKeyItemList : List<IParameterTableKeyItem>, IComparable
    {
        /// <summary>
        /// implement IComparable for sorting...
        /// using "key" column's value compare first, then other columns'
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public int CompareTo(object obj)
        {
            var other = obj as ParameterTableKeyItemList;
            // Both null and objects of any other type end up at this throw.
            if (other == null)
            {
                throw new ArgumentException("Not Type ParameterTableKeyItemList");
            }

            // An empty list sorts before any other; two empty lists compare as equal.
            if(Count == 0)
            {
                return other.Count == 0 ? 0 : -1;
            }

            if (other.Count == 0)
            {
                return 1;
            }

            // Only the first item flagged IsKey on each side takes part; later key items and all
            // non-key items never affect the order.
            var self_key = this.FirstOrDefault(p => p.IsKey);
            var other_key = other.FirstOrDefault(p => p.IsKey);
            // Lists without a key item sort before those with one, and two keyless non-empty lists
            // compare equal.
            if (self_key == null)
            {
                if (other_key == null)
                {
                    return 0;
                }
                else
                {
                    return -1;
                }
            }
            else
            {
                if (other_key == null)
                {
                    return 1;
                }
            }

            // The sign comes from the key item's own CompareTo, which receives the other key item
            // as an object.
            return self_key.CompareTo(other_key);
        }

        /// <summary>
        /// Joins each item's value with no separator, tagging key items "(k)" and linked-key items
        /// "(l)", and IsKey wins if both are set. For example, items 3 (key), 5 (linked) and 7 give
        /// "3(k)5(l)7".
        /// </summary>
        public override string ToString()
        {
            string results = "";
            foreach(var key_item in this)
            {
                if (key_item.IsKey)
                {
                    results += String.Format("{0}(k)", key_item.Value.ToString());
                }
                else if(key_item.IsLinkedKey)
                {
                    results += String.Format("{0}(l)", key_item.Value.ToString());
                }
                else
                {
                    results += String.Format("{0}", key_item.Value.ToString());
                }
            }

            return results;
        }
    }
}
