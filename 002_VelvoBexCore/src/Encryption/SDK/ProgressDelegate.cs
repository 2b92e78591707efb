using System;

namespace VelvoBex.Core.Encryption.SDK
{
    /// <summary>
    /// 包装各种线程的回调。。
    /// </summary>
    /// <param name="aTotalSize"></param>
    /// <param name="aDoneSize"></param>
    /// <param name="aParam"></param>
    public delegate void ProcCallBack(ulong aTotalSize, ulong aDoneSize, IntPtr aParam);
}
