namespace VelvoBex.Desktop.IO
{
    public enum FileSystemItemChangedType
    {
        Created,
        Changed,
        Deleted,
        Renamed,
        All
    }

    /// <summary>
    /// Where a cloud provider's file is: on this machine, only online, or online and cached here.
    /// </summary>
    public enum OnDemandState
    {
        Invalid,
        Local,
        Online,
        OnlineCached
    }
}
