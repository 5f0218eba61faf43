/*
 * Describes one slot by its id, product family and product id, plus a changeable set of integer
 * parameter ids and a dirty flag. The properties are read-only, so every change goes through the
 * Add, Remove, Clear and Set methods. HasParameterId tests whether one id is in the set.
 */
using System.Collections.Generic;

namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
    public interface ISlot
    {
        int Id { get; }
        int ProductFamily { get; }
        int ProductId { get; }
        bool Dirty { get; }
        bool HasParameterId(int parameterId);
        void AddParameterId(int parameterId);
        void RemoveParameterId(int parameterId);
        void ClearParameterIds();
        List<int> GetParameterIds();
        void SetDirty(bool dirty);

        void SetId(int id);
        void SetProductFamily(int productFamily);
        void SetProductId(int productId);
     }
}
