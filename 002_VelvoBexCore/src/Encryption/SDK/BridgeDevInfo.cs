/*
 * Native-interop struct holding a product description as an inline PRODUCT_DESC_LEN byte array.
 */
using System.Runtime.InteropServices;

namespace VelvoBex.Core.Encryption.SDK
{
    public struct BridgeDevInfo
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = SDKType.PRODUCT_DESC_LEN)]
        public byte[] m_productDesc;
    }
}
