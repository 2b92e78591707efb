/*
 * Binds entry points of the native EvvoLinDevAPI.dll through cdecl P/Invoke and wraps them in
 * static methods that run every native call behind one shared lock. Most wrappers log native
 * failures and managed exceptions and turn them into return codes, null or fallback values. The
 * encrypt and decrypt paths instead rethrow exceptions. Each encrypt or decrypt call opens the
 * device, runs one transform and closes it again, and raises isUseDeviceEnc meanwhile, so GetSn
 * answers "EN" without touching the device.
 */
using System;
using System.Runtime.InteropServices;
using VelvoBex.Core.Utils;

namespace VelvoBex.Core.Encryption.SDK
{
    /// <summary>
    /// 老SDK
    /// </summary>
    class DongleSDK
    {
        #region .rdata

        /// <summary>
        /// SDK DLL Name 
        /// </summary>
        const string EvvoLinDevAPIDLLName = "EvvoLinDevAPI.dll";


        /// <summary>
        /// 初始化 对应函数  InitBridgeDev_MyAPI
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitBridgeDev_MyAPI();

        /// <summary>
        /// 反初始化 对应函数 UnInitBridgeDev_MyAPI
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int UnInitBridgeDev_MyAPI();

        /// <summary>
        /// 获取桥接设备信息
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetBridgeInfo_MyAPI(string aDevDesc, ref BridgeDevInfo info);

        /// <summary>
        /// 判断是否为自定义设备
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int IsMyBridge_MyAPI(string aDevDesc);

        /// <summary>
        /// 初始化自定义设备
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int InitBridge_MyAPI(string aDevDesc);

        /// <summary>
        /// 获取 注册/登录状态
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetLoginStatus_MyAPI(string aDevDesc, ref byte aStatus);

        /// <summary>
        /// 枚举系统中的 bridge 设备，并将设备名称返回
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EnumOneBridge_MyAPI(IntPtr aDevDesc, uint aDevDescLen, ref byte devNum);

        /// <summary>
        /// 打开设备
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, EntryPoint = "OpenDev_MyAPI", CallingConvention = CallingConvention.Cdecl)]
        public static extern int OpenDev_QJAPI(string aDevDesc, ref IntPtr aFd);

        /// <summary>
        /// 关闭设备
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, EntryPoint = "CloseDev_MyAPI", CallingConvention = CallingConvention.Cdecl)]
        public static extern int CloseDev_QJAPI(ref IntPtr aFd);

        /// <summary>
        /// 读
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadDev_MyAPI(IntPtr aFd, uint aPartAttri, ulong aDataLen, IntPtr aData, ProcCallBack aProcCallBack = null, uint aParam = 0);

        /// <summary>
        /// 写
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WriteDev_MyAPI(IntPtr aFd, uint aPartAttri, ulong aDataLen, IntPtr aData, ProcCallBack aProcCallBack = null, uint aParam = 0);

        /// <summary>
        /// 加密/解密
        /// </summary>
        /// <param name="aType">加密/解密 的类型 1为加密 2为解密</param>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EncryptData_MyAPI(IntPtr aFd, byte aType, uint aInputDataLen, byte[] inputData, uint aOutputDataLen, ref uint aOutputValidLen, byte[] outputData, ulong aLba);

        /// <summary>
        /// 获取 SN 用于注册 
        /// </summary>
        /// <param name="aSnLen">aSn 长度</param>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetSn_MyAPI(string aDevDesc, IntPtr aSn, uint aSnLen);
        

        /// <summary>
        /// 获取注册状态
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetUserRegisterFlag_MyAPI(string aDevDesc, ref Byte aFlag);

        /// <summary>
        /// 重置设备
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int ResetDataKey_MyAPI(string aDevDesc);


        /// <summary>
        /// 锁定
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int LockUsb_MyAPI(string aDevDesc);
        

        /// <summary>
        /// 获取盘符加密模式
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int GetEncryptMode_MyAPI(string aDevDesc, ref Byte nflag);

        /// <summary>
        /// 加解密数据包
        /// </summary>
        [DllImport(EvvoLinDevAPIDLLName, CallingConvention = CallingConvention.Cdecl)]
        public static extern int EncryptData32Byte_MyAPI(IntPtr aFd,byte aType, uint aInputDataLen, Byte[] aInputData, uint aOutputDataLen, Byte[] aOutputData);
        #endregion
    }


    /// <summary>
    /// 设备操作类
    /// </summary>
    public class DongleSDKWrapper
    {
        #region .cctor

        /// <summary>
        /// Every wrapper method takes this single lock around its native calls, so two threads
        /// never call into the DLL through the wrapper at the same moment.
        /// </summary>
        private static volatile object sdkLock = new object();

        /// <summary>
        /// True only while EncryptOrDecryptData or EncryptOrDecrypt32Bytes is inside the lock.
        /// GetSn reads it without the lock and returns "EN" instead of querying the device.
        /// </summary>
        private static bool isUseDeviceEnc;

        #endregion


        #region .Method

        /// <summary>
        /// ReInit the sdk, call it when device pulling in/off.
        /// </summary>
        public static int Init()
        {
            // Init and UnInit take the lock too, so they never tear the SDK down under a call
            // that is in progress.
            try
            {        
                lock (sdkLock)
                {
                    return DongleSDK.InitBridgeDev_MyAPI();
                }
            }
            catch (Exception ex)
            {
                // Exceptions, such as the DLL failing to load, are logged and become -1.
                LogOutHelper.ClientLog.Error("初始化sdk出错", ex);
                return -1;
            }
        }

        /// <summary>
        /// Mirrors Init: takes the same lock, returns the native code unchanged, and maps
        /// exceptions to -1.
        /// </summary>
        public static int UnInit()
        {
            try
            {
                lock (sdkLock)
                {
                    return DongleSDK.UnInitBridgeDev_MyAPI();
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("反初始化sdk出错", ex);
                return -1;
            }
        }

        /// <summary>
        /// 枚举设备.EnumOneBridge_MyAPI
        /// </summary>
        public static uint EnumBridgeDevList(ref string firstDev)
        {
            try
            {
                lock (sdkLock)
                {
                    // The native call writes the first device's name as an ANSI string into this
                    // 1024-byte buffer, whose size is passed alongside it.
                    var resultPoint = Marshal.AllocHGlobal(1024);
                    byte ret = 0;
                    // firstDev is set only on a 0 result and otherwise keeps the caller's value.
                    // The count in ret is returned either way and stays 0 unless the native call
                    // wrote it.
                    if (DongleSDK.EnumOneBridge_MyAPI(resultPoint, 1024, ref ret) == 0)
                    {
                        firstDev = Marshal.PtrToStringAnsi(resultPoint);
                    }

                    // Freed inside the lock, after PtrToStringAnsi has copied the name into a
                    // managed string.
                    Marshal.FreeHGlobal(resultPoint);
                    return ret;
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("EnumBridge_MyAPI 获取设备出错", ex);
                // Exceptions are reported as zero devices.
                return 0;
            }

        }

        /// <summary>
        /// 获取登录状态
        /// </summary>
        public static byte GetLoginStatus(string devName)
        {
            // 255 is returned when the native call throws or fails without writing status. A
            // nonzero native result still returns whatever status then holds.
            byte status = 255;
            try
            {
                lock (sdkLock)
                {
                    if (DongleSDK.GetLoginStatus_MyAPI(devName, ref status) == 0)
                    {
                        return status;
                    }
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("GetRegisterFlag出错", ex);
            }

            return status;
        }


        /// <summary>
        /// 加密/解密
        /// </summary>
        /// <param name="type"> 1 加密 【data->en_data】 2 解密 【en_data->data】 </param>
        private static int EncryptOrDecryptData(string devName, byte type, int dataLength, byte[] inputData, byte[] outputData)
        {
            // Open, transform and close all run under the lock, so no other wrapper call reaches
            // the DLL between them; the device is opened and closed again on every call.
            lock (sdkLock)
            {
                try
                {
                    // Raised before opening, so GetSn, which does not wait for the lock, answers
                    // "EN" for the whole operation. The finally block lowers it on every exit
                    // path, early returns included.
                    isUseDeviceEnc = true;

                    IntPtr fd = IntPtr.Zero;

                    // fd receives the native handle, which the transform and close calls both
                    // need.
                    int ret = DongleSDK.OpenDev_QJAPI(devName, ref fd);
                    if (0 != ret)
                    {
                        LogOutHelper.ClientLog.Error("调用SDK OpenDev_QJAPI 失败，返回错误码" + ret);
                        // Nothing was opened, so there is nothing to close; a failed transform
                        // below closes the device before it returns.
                        return ret;
                    }
                    //加密
                    uint validLen = 0;
                    // The input length is also used as the output capacity, so outputData must
                    // hold at least dataLength bytes and the output is assumed to be the same size
                    // as the input.
                    ret = DongleSDK.EncryptData_MyAPI(fd, type, (uint)dataLength, inputData, (uint)dataLength, ref validLen, outputData, 0);
                    // A failed transform closes the handle but ignores the close result, so the
                    // caller gets the transform's error code.
                    if (0 != ret)
                    {
                        LogOutHelper.ClientLog.Error("调用SDK EncryptData_MyAPI 失败，返回错误码" + ret);
                        // The {1} placeholder formats the byte array with ToString, which logs its
                        // type name rather than its contents.
                        LogOutHelper.ClientLog.Error(string.Format("调用SDK EncryptData_MyAPI 失败，参数为dataLenght={0} inputData={1}", dataLength, inputData));
                        DongleSDK.CloseDev_QJAPI(ref fd);
                        return ret;
                    }

                    // On a successful transform, the close call's code decides the result: a
                    // failed close returns nonzero even though outputData already holds the
                    // output.
                    ret = DongleSDK.CloseDev_QJAPI(ref fd);
                    if (0 != ret)
                    {
                        LogOutHelper.ClientLog.Error("调用SDK CloseDev_QJAPI 失败，返回错误码" + ret);
                        return ret;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions go back to the caller here instead of being mapped to a code as
                    // in the other public wrappers; the finally block still resets the flag.
                    throw ex;
                }
                finally
                {
                    isUseDeviceEnc = false;
                }
            }

            // 0 means open, transform and close all succeeded.
            return 0;
        }


        public static int EncryptData(string devName, int dataLength, byte[] inputPlainData, byte[] outputCipherData)
        {
            // Type 1 asks the native call to encrypt inputPlainData into outputCipherData.
            return EncryptOrDecryptData(devName, 1, dataLength, inputPlainData, outputCipherData);
        }

        public static int DecryptData(string devName, int dataLength, byte[] inputCipherData, byte[] outputPlainData)
        {
            // Type 2 asks for decryption, with the same buffer size and return-code rules as
            // EncryptData.
            return EncryptOrDecryptData(devName, 2, dataLength, inputCipherData, outputPlainData);
        }

        public static string GetSn(string dev)
        {
            try
            {
                // This check runs without the lock, so while a transform is running another thread
                // gets "EN" at once instead of blocking until the device is free.
                if (isUseDeviceEnc)
                {
                    return "EN";
                }
                string sn = null;
                #region 获取SN

                // Worked size: 13 + 1 = 14 bytes are allocated and zeroed, but only 13 are offered
                // to the native call. Byte 13 therefore stays 0, and PtrToStringAnsi finds a
                // terminator even when all 13 characters are used.
                var resultPoint = Marshal.AllocHGlobal(SDKType.PRODUCT_DESC_LEN + 1);
                Marshal.Copy(new byte[SDKType.PRODUCT_DESC_LEN + 1], 0, resultPoint, SDKType.PRODUCT_DESC_LEN + 1);
                int ret = 0;
                // Only the native call is locked; allocation, zeroing and string conversion happen
                // outside it.
                lock (sdkLock)
                {
                    ret = DongleSDK.GetSn_MyAPI(dev, resultPoint, (uint)SDKType.PRODUCT_DESC_LEN);
                }

                if (ret == 0)
                {
                    sn = Marshal.PtrToStringAnsi(resultPoint);
                }
                else
                {
                    // A nonzero code leaves sn null, which is what the caller receives.
                    LogOutHelper.ClientLog.Error("调用GetSn失败，返回码" + ret);
                }
                Marshal.FreeHGlobal(resultPoint);



                #endregion

                return sn;
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("GetSn出错", ex);
                return null;
            }
        }

        /// <summary>
        /// 获取注册状态.GetUserRegisterFlag_MyAPI
        /// </summary>
        public static int GetRegisterFlag(string dev)
        {
            try
            {
                byte flag = 0;

                #region

                lock (sdkLock)
                {
                    if (DongleSDK.GetUserRegisterFlag_MyAPI(dev, ref flag) == 0)
                    {
                        // The byte flag widens to an int from 0 to 255, so -1 can mark failure
                        // without colliding with a real flag.
                        return flag;
                    }
                }

                #endregion
                // Reached when the native call returns a nonzero code; the flag value is
                // discarded.
                return -1;
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("GetRegisterFlag出错", ex);
                return -1;
            }
        }

        /// <summary>
        /// 重置
        /// </summary>
        public static int ResetDataKey(string dev)
        {
            try
            {
                #region resetAccount

                lock (sdkLock)
                {
                    // The native code is returned as is; exceptions are mapped to -1 below.
                    return DongleSDK.ResetDataKey_MyAPI(dev);
                }


                #endregion
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("ResetDataKey_MyAPI出错", ex);
                return -1;
            }
        }

        /// <summary>
        /// 锁住
        /// </summary>
        public static int LockUsb(string dev)
        {
            try
            {
                // Null, empty or whitespace-only names return -1 before the lock or the DLL is
                // reached.
                if (string.IsNullOrWhiteSpace(dev))
                {
                    return -1;
                }
                lock (sdkLock)
                {
                    return DongleSDK.LockUsb_MyAPI(dev);
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("LockUsb出错", ex);
                return -1;
            }
        }




        /// <summary>
        /// 获取盘符加密模式
        /// </summary>
        public static int GetEncryptMode(string dev)
        {
            try
            {
                lock (sdkLock)
                {
                    byte mode = 0;
                    int ret = DongleSDK.GetEncryptMode_MyAPI(dev, ref mode);
                    if (ret == 0)
                    {
                        LogOutHelper.ClientLog.Info("获取加密模式为" + mode);
                        return mode;
                    }
                    else
                    {
                        LogOutHelper.ClientLog.Error("GetEncryptMode_MyAPI出错,错误码" + ret);
                        // On a nonzero code, the method still returns mode, which stays 0 unless
                        // the native call wrote it; only an exception produces -1.
                        return mode;
                    }
                }
            }
            catch (Exception ex)
            {
                LogOutHelper.ClientLog.Error("LockUsb出错", ex);
                return -1;
            }
        }
        /// <summary>
        /// Same open, transform and close sequence, flag handling and rethrow as
        /// EncryptOrDecryptData, but through EncryptData32Byte_MyAPI. That call takes no LBA and
        /// reports no valid length, and dataLength is again passed as the output capacity.
        /// </summary>
        private static int EncryptOrDecrypt32Bytes(string devName, byte type, int dataLength, byte[] inputData, byte[] outputData)
        {
            lock (sdkLock)
            {
                try
                {
                    isUseDeviceEnc = true;

                    IntPtr fd = IntPtr.Zero;

                    int ret = DongleSDK.OpenDev_QJAPI(devName, ref fd);
                    if (0 != ret)
                    {
                        LogOutHelper.ClientLog.Error("调用SDK OpenDev_QJAPI 失败，返回错误码" + ret);
                        return ret;
                    }
                    //加密
                    ret = DongleSDK.EncryptData32Byte_MyAPI(fd, type, (uint)dataLength, inputData, (uint)dataLength, outputData);
                    // As in the general transform, a failed call closes the handle and returns the
                    // transform's code, not the close result.
                    if (0 != ret)
                    {
                        LogOutHelper.ClientLog.Error("调用SDK EncryptData32Byte_MyAPI 失败，返回错误码" + ret);
                        LogOutHelper.ClientLog.Error(string.Format("调用SDK EncryptData32Byte_MyAPI 失败，参数为dataLenght={0} inputData={1}", dataLength, inputData));
                        DongleSDK.CloseDev_QJAPI(ref fd);
                        return ret;
                    }

                    // After a successful transform, a failed close still returns its own nonzero
                    // code.
                    ret = DongleSDK.CloseDev_QJAPI(ref fd);
                    if (0 != ret)
                    {
                        LogOutHelper.ClientLog.Error("调用SDK CloseDev_QJAPI 失败，返回错误码" + ret);
                        return ret;
                    }
                }
                catch (Exception ex)
                {
                    // Rethrown, so callers of Encrypt32Bytes and Decrypt32Bytes must handle
                    // exceptions themselves.
                    throw ex;
                }
                finally
                {
                    isUseDeviceEnc = false;
                }
            }

            return 0;
        }
        public static int Encrypt32Bytes(string devName, int dataLength, byte[] inputPlainData, byte[] outputCipherData)
        {
            // Type 1 encrypts; Decrypt32Bytes passes 2, matching the codes of the general
            // transform.
            return EncryptOrDecrypt32Bytes(devName, 1, dataLength, inputPlainData, outputCipherData);
        }

        public static int Decrypt32Bytes(string devName, int dataLength, byte[] inputCipherData, byte[] outputPlainData)
        {
            return EncryptOrDecrypt32Bytes(devName, 2, dataLength, inputCipherData, outputPlainData);
        }



        #endregion
    }
}
