/*
 * Contract for types that expose a single parameterless Reset operation.
 */
namespace VelvoBex.Core.Setting
{
    public interface IResettable
    {
        void Reset();
    }
}
