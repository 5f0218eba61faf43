/*
 * Describes a shell message as a command string plus an untyped data object.
 */
namespace Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces
{
  public interface IShellMessage
    {
        string Command { get; }
        object Data { get; }
    }
}
