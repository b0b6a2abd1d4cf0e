/*
 * Supplies the current UpdatePolicy through one parameterless Read call.
 */
namespace Zenrenor.Updater;

public interface IUpdatePolicySource
{
    UpdatePolicy Read();
}
