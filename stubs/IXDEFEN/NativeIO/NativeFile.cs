/*
 * Stand-in for the maker's IXDEFEN.NativeIO NativeFile class, which no package registry serves.
 * TryOpenDevice opens an existing file or device path (such as \\.\MacDrive) with the requested
 * rights, mapped onto FileAccess, with FileMode.Open and FileShare.ReadWrite, and returns null when
 * that fails for any reason, so a driver whose device is absent reads as not running. Dispose
 * closes what was opened.
 */
using System;
using System.IO;

namespace IXDEFEN.NativeIO
{
	public class NativeFile : IDisposable
	{
		/// <summary>
		/// Windows' GENERIC_READ and GENERIC_WRITE values.
		/// </summary>
		[Flags]
		public enum DeviceAccessFlags : uint
		{
			GenericRead = 0x80000000,
			GenericWrite = 0x40000000
		}

		readonly FileStream _stream;

		NativeFile(FileStream stream)
		{
			_stream = stream;
		}

		public static NativeFile TryOpenDevice(string path, DeviceAccessFlags access)
		{
			FileAccess fileAccess = 0;
			if ((access & DeviceAccessFlags.GenericRead) != 0)
			{
				fileAccess |= FileAccess.Read;
			}
			if ((access & DeviceAccessFlags.GenericWrite) != 0)
			{
				fileAccess |= FileAccess.Write;
			}

			try
			{
				// With neither right requested fileAccess stays 0, which FileStream rejects, so
				// that case also returns null.
				return new NativeFile(new FileStream(path, FileMode.Open, fileAccess, FileShare.ReadWrite));
			}
			catch (Exception)
			{
				return null;
			}
		}

		public void Dispose()
		{
			_stream.Dispose();
		}
	}
}
