/*
 * Stores slots keyed by slot id, with lookup of one slot, a test for a favorite parameter in a
 * slot, and the full SlotMap.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface IUserSetting
    {
        bool HasFavorite(int slotId, int parameterId);
        ISlot GetSlot(int slotId);
        void AddSlot(int slotId, ISlot slot);

        SlotMap GetSlotMap();
    }
}
