/*
 * Three reset scopes named by value: session, user and plain reset.
 */
namespace VelvoBex.Core.Setting
{
    public enum ResetType
    {
        ResetSession,
        ResetUser,
        Reset,
    }
}
