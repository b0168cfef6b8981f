/*
 * Reads a physical drive's SMART attribute table through one DeviceIoControl call and turns it
 * into a SmartInfo. GetSmartInfo opens the drive path as a FileStream and marshals a
 * SENDCMDINPARAMS request, which carries an IDERegs block built from the SMART constants, into
 * unmanaged memory. The reply comes back as a SENDCMDOUTPARAMS whose 512-byte SmartData holds the
 * attribute entries. It then walks fixed-size slots in that buffer with ByteArrayToStructure,
 * stores each nonzero attribute's raw value by ID, and derives seconds of use and a Kelvin
 * temperature from two of them. A failed control call is reported through SmartDisabled, not an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.IO;
using System.IO.Compression;

using IXDEFEN.Devices;



public static class SmartReader
{
    // P/Invoke constant
    private const uint IOCTL_SCSI_MINIPORT = 0x0004D008;
    private const uint IOCTL_SCSI_PASS_THROUGH_DIRECT = 0x0004D014;
    private const uint SMART_RCV_DRIVE_DATA = 0x0007C088;

    /// <summary>
    /// These four values are written into the IDERegs block in GetSmartInfo, so changing any of
    /// them changes the command the drive receives.
    /// </summary>
    private const byte SMART_CMD = 0xB0;
    private const byte SMART_CYL_LOW = 0x4F;
    private const byte SMART_CYL_HI = 0xC2;
    private const byte SMART_READ_DATA = 0xD0;

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(
        SafeFileHandle hDevice,
        uint dwIoControlCode,
        IntPtr lpInBuffer,
        int nInBufferSize,
        IntPtr lpOutBuffer,
        int nOutBufferSize,
        out int lpBytesReturned,
        IntPtr lpOverlapped);

    /// <summary>
    /// Sequential layout puts the eight bytes back to back, so field order fixes the byte order of
    /// this block in the marshalled request.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct IDERegs
    {
        public byte Features;
        public byte SectorCount;
        public byte SectorNumber;
        public byte CylinderLow;
        public byte CylinderHigh;
        public byte DriveHead;
        public byte Command;
        public byte Reserved;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
    private struct DriverStatus
    {
        public byte DriverError;
        public byte IDEStatus;

        /// <summary>
        /// ByValArray with SizeConst stores these arrays inline at a fixed length, so they count
        /// toward Marshal.SizeOf of the enclosing struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)] 
        public byte[] Reserved;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 2)]
        public uint[] Reserved2;
    }

    /// <summary>
    /// Pack = 1 removes padding, so the struct maps byte for byte onto the 12-byte slot: ID, two
    /// flag bytes, current value, worst value, six raw bytes and a trailing byte.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    private struct SMART_ATTRIBUTE
    {
        public byte Id;
        public ushort StatusFlags;
        public byte Value;
        public byte Worst;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 6)]
        public byte[] Raw;

        public byte Reserved;
    }


    /// <summary>
    /// Its marshalled size, taken with Marshal.SizeOf in GetSmartInfo, is the input length passed
    /// to DeviceIoControl.
    /// </summary>
    struct SENDCMDINPARAMS
    {
        public UInt32 BufferSize;               // must be 512
        public IDERegs DriveRegs;               // 8 bytes
        public Byte DriveNumber;                // 1 byte
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public Byte[] Reserved;                 // 3 bytes
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
        public UInt32[] Reserved2;              // 16 bytes (4 * UInt32)

        public Byte[] GetBytes()
        {
            return StructureToBytes(this);
        }
    }

    /// <summary>
    /// SmartData receives the 512-byte block returned for the request, and the size of the whole
    /// struct is the output length passed to DeviceIoControl.
    /// </summary>
    private struct SENDCMDOUTPARAMS
    {
        public UInt32 BufferSize;
        public DriverStatus DriverStatus;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 512)]
        public byte[] SmartData;
    }

    /// <summary>
    /// Retrieves the SMART structure from a PhysicalDrive
    /// </summary>
    /// <param name="physicalDrive"></param>
    /// <returns></returns>
    public static SmartInfo GetSmartInfo(string physicalDrive)
    {
        // If the path cannot be opened, FileStream throws and the exception reaches the caller;
        // SmartDisabled only reports a failed control call.
        using (var driveStream = new FileStream(physicalDrive, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite))
        {
            var handle = driveStream.SafeFileHandle;
            var info = new SmartInfo();
            var ideRegs = new IDERegs()
            {
                SectorCount = 0x01,
                SectorNumber = 0x01,
                CylinderLow = SMART_CYL_LOW,
                CylinderHigh = SMART_CYL_HI,
                DriveHead = 0xA0,
                Command = SMART_CMD,
                Features = SMART_READ_DATA
            };

            // BufferSize 512 matches the SmartData length expected back, and the reserved arrays
            // are given their SizeConst lengths so marshalling fills the whole fixed layout.
            var inParams = new SENDCMDINPARAMS()
            {
                BufferSize = 512,
                DriveNumber = 0,
                DriveRegs = ideRegs,
                Reserved = new byte[3],
                Reserved2 = new uint[4]
            };

            var inParamsSize = Marshal.SizeOf(typeof(SENDCMDINPARAMS));
            var outParamsSize = Marshal.SizeOf(typeof(SENDCMDOUTPARAMS));

            // Both unmanaged buffers are released in the finally block, whether the call succeeds,
            // fails or throws.
            var ptr = Marshal.AllocHGlobal(inParamsSize);
            var output = Marshal.AllocHGlobal(outParamsSize);
            
            try
            {
                // fDeleteOld is false because ptr was just allocated and holds no earlier
                // structure to release.
                Marshal.StructureToPtr(inParams, ptr, false);

                if (!DeviceIoControl(
                    handle,
                    SMART_RCV_DRIVE_DATA,
                    ptr,
                    inParamsSize,
                    output,
                    outParamsSize,
                    out var returned,
                    IntPtr.Zero))
                {
                    // On failure the caller gets SmartDisabled = 1 and an empty attribute
                    // dictionary, with no error code.
                    info.SmartDisabled = 1;

                    return info;
                }
                
                // Copies the unmanaged reply into a managed struct, giving a 512-element SmartData
                // array to parse.
                var outParams = Marshal.PtrToStructure<SENDCMDOUTPARAMS>(output);

                info.SmartDisabled = 0;

                const int VendorAttributesCount = 30;

                for (var i = 0; i < VendorAttributesCount; i++)
                {
                    // Example: i = 0 reads from byte 2, i = 1 from byte 14 and i = 29 from byte
                    // 350; since 350 + 12 = 362 still fits in 512, the bound check below is only a
                    // guard.
                    var offset = 2 + i * 12; // skip vendor info (2 bytes) + each attribute is 12 bytes

                    if (offset + 12 > outParams.SmartData.Length) continue;

                    var attr = ByteArrayToStructure<SMART_ATTRIBUTE>(outParams.SmartData, offset);

                    // Skip empty entries
                    if (attr.Id == 0x00) continue;

                    // Raw has six bytes, and the two appended zeros make the eight that
                    // BitConverter.ToUInt64 needs; on a little-endian machine they become the high
                    // bytes, so raw 10 00 00 00 00 00 reads as 10.
                    var rawBytes = attr.Raw.Concat(new byte[2])
                        .ToArray(); // make sure we don't have smaller than 8 bytes array
                    var rawValue = BitConverter.ToUInt64(rawBytes, 0);

                    // Indexer assignment, so a repeated ID overwrites the earlier value instead of
                    // throwing.
                    info.SmartRecAttributes[attr.Id] = rawValue;

                    // Example: a raw value of 1000 under ID 9 gives SecondsOfUse 3,600,000, and a
                    // raw value of 40 under ID 194 gives TemperatureKelvin 313; hours use the full
                    // eight-byte value, temperature only its lowest byte.
                    if (attr.Id == 9) // Power_On_Hours
                    {
                        // raw is total hours
                        info.SecondsOfUse = rawValue * 3600;
                    }
                    else if (attr.Id == 194) // Temperature
                    {
                        // the lowest raw byte is the current temperature; drives may keep their
                        // minimum and maximum in the bytes above it
                        info.TemperatureKelvin = attr.Raw[0] + 273UL;
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(ptr);
                Marshal.FreeHGlobal(output);
            }

            // Reached only after a successful call, when SmartDisabled is 0.
            return info;
        }
    }

    /// <summary>
    /// Marshals obj into a temporary unmanaged block of Marshal.SizeOf bytes and copies that block
    /// into a managed array.
    /// </summary>
    static byte[] StructureToBytes<T>(T obj)
    {
        var size = Marshal.SizeOf(obj);
        var arr = new byte[size];
        var ptr = Marshal.AllocHGlobal(size);
        Marshal.StructureToPtr(obj, ptr, true);
        Marshal.Copy(ptr, arr, 0, size);
        Marshal.FreeHGlobal(ptr);
        return arr;
    }

    static T ByteArrayToStructure<T>(byte[] data, int offset)
    {
        // Pinning keeps the garbage collector from moving data while an element address is in use,
        // and the finally block unpins it even if PtrToStructure throws.
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var addr = Marshal.UnsafeAddrOfPinnedArrayElement(data, offset);
            return (T)Marshal.PtrToStructure(addr, typeof(T));
        }
        finally
        {
            handle.Free();
        }
    }

    public class SmartInfo
    {
        /// <summary>
        /// Set to 1 after a failed control call and to 0 after a successful one.
        /// </summary>
        public sbyte SmartDisabled { get; set; }

        /// <summary>
        /// SecondsOfUse stays 0 unless attribute 9 was read, and TemperatureKelvin stays 0 unless
        /// attribute 194 was read.
        /// </summary>
        public ulong SecondsOfUse { get; set; }

        public ulong TemperatureKelvin { get; set; }

        /// <summary>
        /// Starts empty and receives only attributes whose ID is nonzero.
        /// </summary>
        public Dictionary<byte, ulong> SmartRecAttributes { get; set; } = new Dictionary<byte, ulong>();

    }
}
