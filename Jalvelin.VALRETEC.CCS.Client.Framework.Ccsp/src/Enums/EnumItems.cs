using Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Devices;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceContracts;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Framework.LogService;
using System.Collections.Concurrent;

using MCF = Jalvelin.VALRETEC.CCS.Client.Framework;

namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp.Enums
{
    /// @brief For DPX and DPC enum tables, each table carries its enumerations.
    internal class EnumItems
    {
        /// <summary>
        /// Creates an object allowing a PropertyDictionary to be used to store enum items. 
        /// </summary>
        private PropertyDictionary _propDictionary;

        /// <summary>
        /// Construct with a  PropertyDictionary allowing a PropertyDictionary to be used to store enum items. 
        /// </summary>
        /// <param name="propDictionary">Holds enum items. </param>
        public EnumItems(PropertyDictionary propDictionary )
        {
            this._propDictionary = propDictionary;
        }

        /// <summary>
        /// Conversion operator that allows EnumItems to be cast to a PropertyDictionary.
        /// </summary>
        /// <param name="enumItem"></param>
        public static implicit operator PropertyDictionary(EnumItems enumItem) 
        {
            // A null EnumItems throws NullReferenceException here instead of converting to null.
            return(enumItem._propDictionary);
        }
    }
}
