using System;
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace AllaVel.DownloadEngine
{
    public enum DiskMediaKind
    {
        Unknown = 0,
        Ssd,
        Hdd,
    }

    /// <summary>
    /// 目标盘类型识别：机械盘（有寻道开销）还是固态盘，以及是否挂在 USB 上。
    /// 只在 Windows 上查询卷所在设备；其它系统一律答"未知"、"不是 USB"。
    /// </summary>
    public static class DiskMedia
    {
        private static readonly ConcurrentDictionary<string, DiskMediaKind> KindCache =
            new ConcurrentDictionary<string, DiskMediaKind>(StringComparer.OrdinalIgnoreCase);
        private static readonly ConcurrentDictionary<string, bool> UsbCache =
            new ConcurrentDictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public static bool TreatsAsHdd(string path)
        {
            return DetectForPath(path) == DiskMediaKind.Hdd;
        }

        /// <summary>One answer per drive letter, cached for the process.</summary>
        public static DiskMediaKind DetectForPath(string path)
        {
            string drive = DriveLetterOf(path);
            if (drive == null) return DiskMediaKind.Unknown;
            return KindCache.GetOrAdd(drive, d =>
            {
                bool? seek = QuerySeekPenalty(d);
                if (seek == null) return DiskMediaKind.Unknown;
                return seek.Value ? DiskMediaKind.Hdd : DiskMediaKind.Ssd;
            });
        }

        public static bool IsUsbAttached(string path)
        {
            string drive = DriveLetterOf(path);
            if (drive == null) return false;
            return UsbCache.GetOrAdd(drive, d => QueryBusType(d) == BusTypeUsb);
        }

        public static string Describe(DiskMediaKind kind)
        {
            switch (kind)
            {
                case DiskMediaKind.Hdd: return "机械硬盘";
                case DiskMediaKind.Ssd: return "固态硬盘";
                default: return "未能识别盘类型";
            }
        }

        /// <summary>"C" for C:\..., null off Windows or for UNC and relative paths.</summary>
        private static string DriveLetterOf(string path)
        {
            if (!OperatingSystem.IsWindows() || string.IsNullOrWhiteSpace(path)) return null;
            try
            {
                string root = Path.GetPathRoot(Path.GetFullPath(path));
                if (string.IsNullOrEmpty(root) || root.Length < 2 || root[1] != ':') return null;
                return root.Substring(0, 1).ToUpperInvariant();
            }
            catch { return null; }
        }

        // ---- Windows: IOCTL_STORAGE_QUERY_PROPERTY on \\.\X: ----

        private const uint IoctlStorageQueryProperty = 0x002D1400;
        private const int StorageDeviceProperty = 0;
        private const int StorageDeviceSeekPenaltyProperty = 7;
        private const int PropertyStandardQuery = 0;
        private const int BusTypeUsb = 7;
        private const uint FileShareReadWrite = 3;
        private const uint OpenExisting = 3;

        [StructLayout(LayoutKind.Sequential)]
        private struct StoragePropertyQuery
        {
            public int PropertyId;
            public int QueryType;
            public byte AdditionalParameters;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern SafeFileHandle CreateFileW(string name, uint access, uint share,
            IntPtr security, uint disposition, uint flags, IntPtr template);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool DeviceIoControl(SafeFileHandle device, uint code,
            ref StoragePropertyQuery inBuffer, int inSize, byte[] outBuffer, int outSize,
            out int returned, IntPtr overlapped);

        private static byte[] QueryProperty(string drive, int propertyId, int outSize)
        {
            // Access 0 asks only for device metadata, which needs no administrator rights.
            using (var h = CreateFileW(@"\\.\" + drive + ":", 0, FileShareReadWrite, IntPtr.Zero, OpenExisting, 0, IntPtr.Zero))
            {
                if (h.IsInvalid) return null;
                var q = new StoragePropertyQuery { PropertyId = propertyId, QueryType = PropertyStandardQuery };
                var buf = new byte[outSize];
                if (!DeviceIoControl(h, IoctlStorageQueryProperty, ref q, Marshal.SizeOf<StoragePropertyQuery>(),
                        buf, buf.Length, out int got, IntPtr.Zero))
                    return null;
                return got > 0 ? buf : null;
            }
        }

        /// <summary>DEVICE_SEEK_PENALTY_DESCRIPTOR: Version, Size, then the IncursSeekPenalty byte.</summary>
        private static bool? QuerySeekPenalty(string drive)
        {
            try
            {
                byte[] b = QueryProperty(drive, StorageDeviceSeekPenaltyProperty, 12);
                if (b == null) return null;
                return b[8] != 0;
            }
            catch { return null; }
        }

        /// <summary>STORAGE_DEVICE_DESCRIPTOR: BusType is the int at offset 28.</summary>
        private static int QueryBusType(string drive)
        {
            try
            {
                byte[] b = QueryProperty(drive, StorageDeviceProperty, 1024);
                if (b == null) return -1;
                return BitConverter.ToInt32(b, 28);
            }
            catch { return -1; }
        }
    }
}
