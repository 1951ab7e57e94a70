namespace ZENMEZO.Mobile
{
    /// <summary>
    /// Device kinds and device property bits of the core.
    /// </summary>
    public class MAppConst
    {
        /// <summary>
        /// WM6 and MWM6 are Windows Mobile 6 devices and count as WinMobile; Desktop and Win32 name
        /// the same kind.
        /// </summary>
        public enum DeviceTyp
        {
            WinMobile = 1,
            WinCE = 2,
            Win32 = 3,
            Embedded = 4,
            PocketPC = 5,
            WM6 = WinMobile,
            MWM6 = WinMobile,
            Desktop = Win32
        }

        /// <summary>
        /// Bits of MAppCommon.DeviceProperties (SysData).
        /// </summary>
        public class DeviceProperties
        {
            public const int MultiThread = 32;
        }
    }
}
