/*
 * Kinds of message box; each name doubles as its title's language key.
 */
namespace VelvoBex.UserControls
{
    public enum IstMessageType
    {
        Tips,
        Warnning,
        Error,
        YesOrNo
    }
}
