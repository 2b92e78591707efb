/*
 * Contract for settings objects, each exposing a read-only string Id.
 */
namespace VelvoBex.Core.Setting
{
    public interface ISettings
    {
        string Id { get; }

    }
}
