using System.Runtime.InteropServices;

namespace VelvoBex.Core.Encryption.SDK
{
    public struct BridgeDevInfo
    {
        /// <summary>
        /// Marshalled as exactly 13 inline bytes; the array must have that length.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 13)]
        public byte[] m_productDesc;
    }
}
