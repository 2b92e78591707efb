using System;

namespace VelvoBex.Core.Exceptions
{
    /// <summary>
    /// 文件是不是加密模式（Encryption 错误）
    /// sdk enc32报错
    /// </summary>
    public class DongleUSBEncryptionException : Exception
    {
        public DongleUSBEncryptionException()
            : base()
        {

        }
    }
}
