/*
 * Defines the serial number length constant that GetSn uses to size its buffer.
 */
namespace VelvoBex.Core.Encryption.SDK
{
    class ErrorCode
    {
    }



    public class SDKType
    {
        /// <summary>
        /// Sn 字符串长度
        /// </summary>
        public const int PRODUCT_DESC_LEN = 13;
    }
}
