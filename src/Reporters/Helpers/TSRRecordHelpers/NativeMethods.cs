/*
 * Win32 declarations for TSRRecordHelper's disk and volume records: CreateFile to open a drive,
 * DeviceIoControl to send IOCTL_STORAGE_QUERY_PROPERTY, GetVolumeInformation for file-system flags,
 * and the storage property structures with Windows' layouts (BOOLEAN fields marshalled as one
 * byte). GetSectorSizes and GetModelString open the drive themselves with no data access, which
 * the property query does not need, so they work without elevation; each closes the handle before
 * returning.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Diagnostics.Reporters.Helpers.TSRRecordHelpers
{
	internal static class NativeMethods
	{
		const uint IOCTL_STORAGE_QUERY_PROPERTY = 0x002D1400;

		/// <summary>
		/// The FileShare and FileMode values equal FILE_SHARE_* and the creation dispositions
		/// (Open is OPEN_EXISTING); FileAccess.Read is FILE_READ_DATA.
		/// </summary>
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern SafeFileHandle CreateFile(
			string lpFileName,
			[MarshalAs(UnmanagedType.U4)] FileAccess dwDesiredAccess,
			[MarshalAs(UnmanagedType.U4)] FileShare dwShareMode,
			IntPtr lpSecurityAttributes,
			[MarshalAs(UnmanagedType.U4)] FileMode dwCreationDisposition,
			uint dwFlagsAndAttributes,
			IntPtr hTemplateFile);

		[DllImport("kernel32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool DeviceIoControl(
			SafeFileHandle hDevice,
			uint dwIoControlCode,
			IntPtr lpInBuffer,
			int nInBufferSize,
			[Out] byte[] lpOutBuffer,
			int nOutBufferSize,
			ref int lpBytesReturned,
			IntPtr lpOverlapped);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		internal static extern bool GetVolumeInformation(
			string lpRootPathName,
			StringBuilder lpVolumeNameBuffer,
			int nVolumeNameSize,
			out uint lpVolumeSerialNumber,
			out uint lpMaximumComponentLength,
			out uint lpFileSystemFlags,
			StringBuilder lpFileSystemNameBuffer,
			int nFileSystemNameSize);

		internal enum STORAGE_PROPERTY_ID
		{
			StorageDeviceProperty = 0,
			StorageAdapterProperty = 1,
			StorageAccessAlignmentProperty = 6,
			StorageDeviceSeekPenaltyProperty = 7,
			StorageDeviceTrimProperty = 8
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct STORAGE_PROPERTY_QUERY
		{
			public int PropertyId;
			public int QueryType;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
			public byte[] AdditionalParameters;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct STORAGE_DEVICE_DESCRIPTOR
		{
			public uint Version;
			public uint Size;
			public byte DeviceType;
			public byte DeviceTypeModifier;
			[MarshalAs(UnmanagedType.U1)]
			public bool RemovableMedia;
			[MarshalAs(UnmanagedType.U1)]
			public bool CommandQueueing;
			public uint VendorIdOffset;
			public uint ProductIdOffset;
			public uint ProductRevisionOffset;
			public uint SerialNumberOffset;
			/// <summary>
			/// A STORAGE_BUS_TYPE value, such as 11 for SATA or 17 for NVMe.
			/// </summary>
			public int BusType;
			public uint RawPropertiesLength;
			[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)]
			public byte[] RawDeviceProperties;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct STORAGE_ADAPTER_DESCRIPTOR
		{
			public uint Version;
			public uint Size;
			public uint MaximumTransferLength;
			public uint MaximumPhysicalPages;
			public uint AlignmentMask;
			[MarshalAs(UnmanagedType.U1)]
			public bool AdapterUsesPio;
			[MarshalAs(UnmanagedType.U1)]
			public bool AdapterScansDown;
			[MarshalAs(UnmanagedType.U1)]
			public bool CommandQueueing;
			[MarshalAs(UnmanagedType.U1)]
			public bool AcceleratedTransfer;
			public byte BusType;
			public ushort BusMajorVersion;
			public ushort BusMinorVersion;
			public byte SrbType;
			public byte AddressType;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR
		{
			public uint Version;
			public uint Size;
			public uint BytesPerCacheLine;
			public uint BytesOffsetForCacheAlignment;
			public uint BytesPerLogicalSector;
			public uint BytesPerPhysicalSector;
			public uint BytesOffsetForSectorAlignment;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct DEVICE_SEEK_PENALTY_DESCRIPTOR
		{
			public uint Version;
			public uint Size;
			[MarshalAs(UnmanagedType.U1)]
			public bool IncursSeekPenalty;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct DEVICE_TRIM_DESCRIPTOR
		{
			public uint Version;
			public uint Size;
			[MarshalAs(UnmanagedType.U1)]
			public bool TrimEnabled;
		}

		/// <summary>
		/// Returns (logical, physical) bytes per sector, or (0, 0) when the drive does not open or
		/// does not answer the access-alignment query.
		/// </summary>
		internal static (int, int) GetSectorSizes(string drivePath)
		{
			byte[] buffer = QueryProperty(drivePath, STORAGE_PROPERTY_ID.StorageAccessAlignmentProperty, out int length);
			if (length < Marshal.SizeOf(typeof(STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR)))
			{
				return (0, 0);
			}
			var descriptor = FromBuffer<STORAGE_ACCESS_ALIGNMENT_DESCRIPTOR>(buffer);
			return ((int)descriptor.BytesPerLogicalSector, (int)descriptor.BytesPerPhysicalSector);
		}

		/// <summary>
		/// Returns the device descriptor's product id, trimmed, or "" when the drive does not open,
		/// the query fails or the descriptor has no product id.
		/// </summary>
		internal static string GetModelString(string drivePath)
		{
			byte[] buffer = QueryProperty(drivePath, STORAGE_PROPERTY_ID.StorageDeviceProperty, out int length);
			if (length < Marshal.SizeOf(typeof(STORAGE_DEVICE_DESCRIPTOR)))
			{
				return "";
			}
			uint offset = FromBuffer<STORAGE_DEVICE_DESCRIPTOR>(buffer).ProductIdOffset;
			if (offset == 0 || offset >= length)
			{
				return "";
			}
			int end = Array.IndexOf(buffer, (byte)0, (int)offset, length - (int)offset);
			if (end < 0)
			{
				end = length;
			}
			return Encoding.Default.GetString(buffer, (int)offset, end - (int)offset).Trim();
		}

		/// <summary>
		/// Opens the drive, sends one standard property query and returns the reply buffer, with
		/// length set to the bytes returned, or 0 when opening or the query failed.
		/// </summary>
		static byte[] QueryProperty(string drivePath, STORAGE_PROPERTY_ID propertyId, out int length)
		{
			var buffer = new byte[1024];
			length = 0;
			using (SafeFileHandle handle = CreateFile(drivePath, 0, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero))
			{
				if (handle.IsInvalid)
				{
					return buffer;
				}

				var query = new STORAGE_PROPERTY_QUERY
				{
					PropertyId = (int)propertyId,
					QueryType = 0,
					AdditionalParameters = new byte[1]
				};
				int querySize = Marshal.SizeOf(typeof(STORAGE_PROPERTY_QUERY));
				IntPtr queryPointer = Marshal.AllocHGlobal(querySize);
				try
				{
					Marshal.StructureToPtr(query, queryPointer, false);
					if (!DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, queryPointer, querySize, buffer, buffer.Length, ref length, IntPtr.Zero))
					{
						length = 0;
					}
				}
				finally
				{
					Marshal.FreeHGlobal(queryPointer);
				}
			}
			return buffer;
		}

		static T FromBuffer<T>(byte[] buffer) where T : struct
		{
			GCHandle pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
			try
			{
				return Marshal.PtrToStructure<T>(pin.AddrOfPinnedObject());
			}
			finally
			{
				pin.Free();
			}
		}
	}
}
