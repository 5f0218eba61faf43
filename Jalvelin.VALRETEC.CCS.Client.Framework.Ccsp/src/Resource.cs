/*
 * Wraps one value of any type in a settable Data property.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Framework.Ccsp
{
    public class Resource
    {
        public object Data { get; set; }
    }
}
