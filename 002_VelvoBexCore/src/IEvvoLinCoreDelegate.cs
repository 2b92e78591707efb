namespace VelvoBex.Core
{
    /// <summary>
    /// Receiver of the core's notifications; the core calls nothing on it yet.
    /// </summary>
    public interface IEvvoLinCoreDelegate
    {
    }
}
