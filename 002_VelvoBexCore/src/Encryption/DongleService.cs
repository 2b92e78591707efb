/*
 * Wraps a USB dongle SDK behind one shared instance that tracks a single current device by name.
 * GetDevNumAsync enumerates devices and sets CurrentDev only when exactly one is found. The
 * encrypt, decrypt and query methods then act on that name, and most return a fallback when it is
 * blank. OpenCurrentDev starts a background poll that raises OnDongleOuted once the device stops
 * reporting a serial number. CloseCurrentDev clears the name and cancels that poll, while Init and
 * UnInit pass straight through to the SDK.
 */
using System;
using System.Threading.Tasks;
using System.Threading;
using VelvoBex.Core.Encryption.SDK;

namespace VelvoBex.Core.Encryption
{
    public class DongleService
    {
        #region property -serving for outer classes  静态变量
        private static DongleService _current;
        private static object lockCurrent = new object();
        public static DongleService Current
        {
            get
            {
                lock (lockCurrent)
                {
                    if (null == _current)
                    {
                        _current = new DongleService();
                    }
                    return _current;
                }
            }
        }

        private const int CheckStatusMilSec = 5000;

        #endregion

        #region property -serving for inner/outer classes  实例变量

        /// <summary>
        /// 当前被操作的usb设备的名字，为空时，表示没有可用的usb设备
        /// </summary>
        public string CurrentDev { get; set; }

        private CancellationTokenSource checkCancelSource;
        /// <summary>
        /// Guards writes to CurrentDev and the watcher's check-then-raise step, so Close or a
        /// re-enumeration cannot change the name between the check and the event.
        /// </summary>
        private volatile object devNameLock = new object();


        private string _deviceSNCache;
        /// <summary>
        /// DeviceSNCache and EncModeCache return the last values GetDeviceSN and GetEncMode
        /// produced while a device was set, or an empty string before the first such call.
        /// </summary>
        public string DeviceSNCache
        {
            get
            {
                return _deviceSNCache ?? "";
            }
        }
        private string _encModeCache;
        public string EncModeCache
        {
            get
            {
                return _encModeCache ?? "";
            }
        }

        #endregion

        #region event  - serving for outer classes
        /// <summary>
        /// 监听拔出的序列号
        /// </summary>
        public EventHandler<DateTime> OnDongleOuted;

        #endregion

        private DongleService()
        {
            // 默认没有设备，需要外部设置的时候先来归类
            CurrentDev = "";
        }

        #region 方法 -serving for outer class

        public void Init()
        {
            DongleSDKWrapper.Init();
        }

        /// <summary>
        /// 程序退出时调用此厂库释放资源。
        /// </summary>
        public void UnInit()
        {
            DongleSDKWrapper.UnInit();
        }

        public bool OpenCurrentDev() {
            // Each watcher keeps its own source, so a later Open cannot revive one that Close
            // cancelled, and one cancelled while it waits raises nothing.
            var source = checkCancelSource = new CancellationTokenSource();

            Task.Factory.StartNew(async () =>
            {
                // The loop waits first, so the earliest check comes one interval (5000 ms) after
                // Open; both branches below break, so it stops after the first detected removal.
                while (!source.IsCancellationRequested) {
                    await Task.Delay(CheckStatusMilSec);
                    lock (devNameLock)
                    {
                        // Removal means a device name is set but the SDK returns a blank serial
                        // for it; a blank CurrentDev, as after Close or a failed enumeration,
                        // never counts.
                        if (!source.IsCancellationRequested && !string.IsNullOrWhiteSpace(CurrentDev) && string.IsNullOrWhiteSpace(DongleSDKWrapper.GetSn(CurrentDev)))
                        {
                            // Copying the delegate to a local means a subscriber change between
                            // the null check and the call cannot affect the invoke; with no
                            // subscriber the watcher just stops.
                            var handler = OnDongleOuted;
                            if (handler == null) break;

                            handler(this, DateTime.Now);
                            break;
                        }
                    }
                }
            }, source.Token);
            return true;
        }

        public bool CloseCurrentDev()
        {
            // Clearing the name under devNameLock first means any watcher still running sees a
            // blank device on its next check and raises nothing.
            lock (devNameLock)
            {
                CurrentDev = "";
            }
            if (checkCancelSource != null)
            {
                 if (checkCancelSource.Token.CanBeCanceled)
                    checkCancelSource.Cancel();
            }
            return true;
        }

        /// <summary>
        /// 重新获取当前usb设备的总数，获取后，更新dev的状态，包括序列号，加密模式，加解密。
        /// </summary>
        /// <returns></returns>
        public Task<uint> GetDevNumAsync()
        {
            return Task.Run(() =>
            {
                string devName = null;
                var r = DongleSDKWrapper.EnumBridgeDevList(ref devName);
                // r is the device count. Only exactly one device becomes CurrentDev; for 0 or,
                // say, 2 devices the name is cleared and the count is still returned, so callers
                // can tell none from too many.
                if (r == 1u)
                {
                    // 维护devname
                    lock (devNameLock)
                    {
                        CurrentDev = devName ?? "";
                    }

                    return r;
                }
                else
                {
                    lock (devNameLock)
                    {
                        CurrentDev = "";
                    }

                    return r;
                }
            });
        }


        public bool EncryptData(int dataLength, byte[] inputPlainData, byte[] outputCipherData)
        {
            // Success is an SDK return of 0; with no current device it reports failure without
            // calling the SDK. DecryptData and the 32-byte variants follow the same rule.
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return false;
            }
            else
            {
                return DongleSDKWrapper.EncryptData(CurrentDev, dataLength, inputPlainData, outputCipherData) == 0;
            }
        }

        public bool DecryptData(int dataLength, byte[] inputCipherData, byte[] outputPlainData)
        {
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return false;
            }
            else
            {
                return DongleSDKWrapper.DecryptData(CurrentDev, dataLength, inputCipherData, outputPlainData) == 0;
            }
        }

        public string GetDeviceSN()
        {
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return "";
            }
            else
            {
                var result = DongleSDKWrapper.GetSn(CurrentDev);

                // A serial is kept only if its length equals SDKType.PRODUCT_DESC_LEN and it
                // starts with the characters 90. Anything else, including null, becomes an empty
                // string, and that empty value is also cached.
                if (result == null || result.Length != SDKType.PRODUCT_DESC_LEN || !result.StartsWith("90"))
                {
                    result = "";
                }

                return _deviceSNCache = result;
            }
        }

        public string GetEncMode()
        {
            // The no-device path returns the xts label without touching EncModeCache; with a
            // device, an SDK result of 1 maps to ecb and every other value to xts.
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return "xts";
            }
            else
            {
                return _encModeCache = (DongleSDKWrapper.GetEncryptMode(CurrentDev) == 1) ? "ecb" : "xts";
            }
        }

        public int GetLoginStatus()
        {
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return 100;
            }
            else
            {
                return DongleSDKWrapper.GetLoginStatus(CurrentDev);
            }
        }

        /// <summary>
        /// 判断当前usb是否被注册过
        /// </summary>
        /// <returns></returns>
        public bool GetRegisterFlag()
        {
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return false;
            }
            else
            {
                int result = DongleSDKWrapper.GetRegisterFlag(CurrentDev);
                // Only an SDK result of exactly 11 counts as registered; every other value, and a
                // blank device, gives false.
                if (result == 11)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public bool Reset()
        {
            // Unlike the other device calls here, Reset and Lock pass CurrentDev to the SDK
            // without checking for a blank name; success is a return of 0.
            return DongleSDKWrapper.ResetDataKey(CurrentDev) == 0;
        }

        public bool Lock()
        {
            return DongleSDKWrapper.LockUsb(CurrentDev) == 0;
        }

        /// <summary>
        /// enc扩展函数
        /// </summary>
        /// <param name="dataLength"></param>
        /// <param name="inputPlainData"></param>
        /// <param name="outputCipherData"></param>
        /// <returns></returns>
        public bool Encrypt32Bytes(int dataLength, byte[] inputPlainData, byte[] outputCipherData)
        {
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return false;
            }
            else
            {
                return DongleSDKWrapper.Encrypt32Bytes(CurrentDev, dataLength, inputPlainData, outputCipherData) == 0;
            }
        }
        public bool Decrypt32Bytes(int dataLength, byte[] inputCipherData, byte[] outputPlainData)
        {
            if (string.IsNullOrWhiteSpace(CurrentDev))
            {
                return false;
            }
            else
            {
                return DongleSDKWrapper.Decrypt32Bytes(CurrentDev, dataLength, inputCipherData, outputPlainData) == 0;
            }
        }
        #endregion
    }
}
