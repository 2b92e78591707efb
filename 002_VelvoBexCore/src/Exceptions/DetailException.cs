using System;

namespace VelvoBex.Core.Exceptions
{
    /// <summary>
    /// 提示明确错误的异常的基类
    /// </summary>
    public abstract class DetailException : Exception
    {
        /// <summary>
        /// 生成所得错误码
        /// </summary>
        public abstract int ErrorCode { get; }
    }
}
