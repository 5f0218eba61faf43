/*
 * Maps slot ids to ISlot objects; it is the dictionary type returned by IUserSetting.GetSlotMap.
 */
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public class SlotMap : Dictionary<int, ISlot>
    {
    public SlotMap() { }
    }
}
