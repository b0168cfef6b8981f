/*
 * Builds the storage sections of a property-list report, and each internal Add method appends one
 * record per disk, volume or disk–volume pair to an array entry the caller supplies. Disk records
 * combine the device storage provider's disk list with property queries sent to each physical
 * drive through DeviceIoControl. They also draw on WMI rows from Win32_DiskDrive and its partition
 * associations, and on sector sizes and SMART data from helper classes. Volume records come from
 * WMI Win32_Volume rows that have a drive letter, plus GetVolumeInformation flags, file-existence
 * checks on the drive root and partition lookups. The Add methods share no state, because each
 * starts its own provider or WMI query, so they can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using Diagnostics.Reporters.Helpers.TSRRecordHelpers;
using Microsoft.Win32.SafeHandles;
using IXDEFEN.Core;
using IXDEFEN.Devices;
using IXDEFEN.Devices.Storage;
using PListLibrary;
using PListLibrary.Documents;

namespace Diagnostics.Reporters.Helpers
{
  /// <summary>
  /// All members are static and work only from their arguments, the local machine's devices and WMI
  /// queries.
  /// </summary>
  internal class TSRRecordHelper
  {
    /// <summary>
    /// Control code passed to DeviceIoControl in QueryStorageProperty to read a descriptor from an
    /// open drive handle.
    /// </summary>
    private const uint IOCTL_STORAGE_QUERY_PROPERTY = 2954240;
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY = 458752;
    private const uint IOCTL_STORAGE_GET_DEVICE_NUMBER = 2953344;

    /// <summary>
    /// Appends one dictionary per disk to diskRecArray, in the order the storage provider lists the
    /// disks. Each drive is opened read-only with read/write sharing, so other users of the drive
    /// are not locked out. The handle stays open until all descriptor queries for that disk are
    /// done.
    /// </summary>
    internal static void AddDiskRecs(PListEntry diskRecArray)
    {
      // The provider is started before its Disks collection is read; the other provider-based Add
      // methods repeat the same start-then-enumerate steps.
      StorageProvider storageProvider = new StorageProvider((IDeviceProvider) new LocalDeviceProvider());
      ((IStartable) storageProvider).Start();
      foreach (IDisk disk1 in (IEnumerable<IDisk>) ((IStorageProvider) storageProvider).Disks)
      {
        SafeFileHandle physicalDrive = TSRRecordHelpers.NativeMethods.CreateFile(disk1.DeviceInterface.FilePath, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
        if (physicalDrive.IsInvalid)
          continue;
        // This path reuses the provider's device number, so the disk{N} name written below and
        // \\.\PHYSICALDRIVE{N} name the same drive. The sector-size and SMART helpers receive this
        // path rather than the open handle.
        string formatted = $"\\\\.\\PHYSICALDRIVE{(object) disk1.DeviceNumber}";
        // Each query returns an all-zero struct when the drive refuses it, so an unsupported
        // property yields zeros and false rather than an exception. For example, a failed trim
        // query writes "0" for both trim keys.
        TSRRecordHelpers.NativeMethods.STORAGE_DEVICE_DESCRIPTOR storageDeviceDescriptor = TSRRecordHelper.QueryStorageProperty<TSRRecordHelpers.NativeMethods.STORAGE_DEVICE_DESCRIPTOR>(physicalDrive, TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_ID.StorageDeviceProperty);
        TSRRecordHelpers.NativeMethods.STORAGE_ADAPTER_DESCRIPTOR storageAdapterDescriptor = TSRRecordHelper.QueryStorageProperty<TSRRecordHelpers.NativeMethods.STORAGE_ADAPTER_DESCRIPTOR>(physicalDrive, TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_ID.StorageAdapterProperty);
        TSRRecordHelpers.NativeMethods.DEVICE_SEEK_PENALTY_DESCRIPTOR seekPenalty = TSRRecordHelper.QueryStorageProperty<TSRRecordHelpers.NativeMethods.DEVICE_SEEK_PENALTY_DESCRIPTOR>(physicalDrive, TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_ID.StorageDeviceSeekPenaltyProperty);
        bool trimEnabled = TSRRecordHelper.QueryStorageProperty<TSRRecordHelpers.NativeMethods.DEVICE_TRIM_DESCRIPTOR>(physicalDrive, TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_ID.StorageDeviceTrimProperty).TrimEnabled;
        // The handle is released here, once the descriptor queries are done; nothing after this
        // line uses it, so a WMI query or helper that throws below cannot leave it open.
        physicalDrive.Dispose();
        PListEntry record = new PListEntry(PListValueType.Dictionary);
        record.AddChild("Disk_Record_bsdName", new PListEntry(PListValueType.String, $"disk{(object) disk1.DeviceNumber}"));
        record.AddChild("Disk_Record_totalBytes", new PListEntry(PListValueType.Integer, disk1.Size.ToString()));
        // Win32_DiskDrive.Index is matched to the provider's device number, which ties this WMI
        // row to the same drive as the handle.
        ManagementObjectSearcher objectSearcher1 = new ManagementObjectSearcher($"SELECT * FROM win32_DiskDrive WHERE Index = {(object) disk1.DeviceNumber}");
        // Only the first matching row is used because of the break at the end of the body. If no
        // row matches, the identity, model, serial, firmware and free-bytes keys are all missing
        // from this record.
        foreach (ManagementBaseObject managementBaseObject1 in objectSearcher1.Get())
        {
          PListEntry entry = new PListEntry(PListValueType.Dictionary);
          // GetWMIValue turns a missing SCSI property into "0", so a drive without SCSI addressing
          // reports 0 for bus, unit and target.
          entry.AddChild("Disk_Identity_busID", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(managementBaseObject1["SCSIBus"])));
          entry.AddChild("Disk_Identity_lun", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(managementBaseObject1["SCSILogicalUnit"])));
          entry.AddChild("Disk_Identity_targetID", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(managementBaseObject1["SCSITargetId"])));
          // BusType comes from the device-descriptor query, not from WMI, so it holds its default
          // value when that query failed.
          entry.AddChild("Disk_Identity_type", new PListEntry(PListValueType.Integer, storageDeviceDescriptor.BusType.ToString()));
          record.AddChild("Disk_Record_diskIdent", entry);
          record.AddChild("Disk_Record_model", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(managementBaseObject1["Model"])));
          record.AddChild("Disk_Record_serialNumber", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(managementBaseObject1["SerialNumber"])));
          // Trim strips leading and trailing whitespace from the firmware text; a missing value
          // arrives as "0" and is kept as it is.
          record.AddChild("Disk_Record_firmware", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(managementBaseObject1["FirmwareRevision"]).Trim()));
          // num sums the sizes of every logical disk found on this drive's partitions, and what
          // remains of the drive size is reported as free bytes.
          ulong num = 0;
          // Walks from the drive to its partitions (Win32_DiskDriveToDiskPartition), then from
          // each partition to its logical disks (Win32_LogicalDiskToPartition); a partition with
          // no associated logical disk adds nothing.
          ManagementObjectSearcher objectSearcher2 = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{managementBaseObject1["DeviceID"].ToString().Replace("\\", "\\\\")}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
          foreach (ManagementBaseObject managementObject in objectSearcher2.Get())
          {
            ManagementObjectSearcher objectSearcher3 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + managementObject["DeviceID"].ToString() + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
            foreach (ManagementBaseObject managementBaseObject2 in objectSearcher3.Get())
              num += Convert.ToUInt64(managementBaseObject2["Size"]);
          }
          // Example: a 500,000,000,000-byte drive with logical disks of 200,000,000,000 and
          // 250,000,000,000 bytes reports 50,000,000,000, so space in partitions without a logical
          // disk counts as free. Convert.ToUInt64 turns a null Size into 0.
          record.AddChild("Disk_Record_freeBytes", new PListEntry(PListValueType.Integer, (Convert.ToUInt64(managementBaseObject1["Size"]) - num).ToString()));
          break;
        }
        DeviceLocationHelper.GetConnectionTypeForDisk(disk1.DeviceNumber);
        // The connection type is looked up by device number in DeviceLocationHelper and stored as
        // a string.
        record.AddChild("Disk_Record_deviceLocation", new PListEntry(PListValueType.String, DeviceLocationHelper.GetConnectionTypeForDisk(disk1.DeviceNumber)));
        // MaximumTransferLength comes from the adapter descriptor, so it is 0 when that query
        // failed.
        record.AddChild("Disk_Record_maxTransferSize", new PListEntry(PListValueType.Integer, storageAdapterDescriptor.MaximumTransferLength.ToString()));
        record.AddChild("Disk_Record_trimEnabled", new PListEntry(PListValueType.Integer, !trimEnabled ? "0" : "1"));
        record.AddChild("Disk_Record_supportsTrim", new PListEntry(PListValueType.Integer, !trimEnabled ? "0" : "1"));
        // A drive without a seek penalty is solid-state; a failed query (Version 0) gives "0".
        record.AddChild("Disk_Record_ssdMedia", new PListEntry(PListValueType.Integer, seekPenalty.Version != 0U && !seekPenalty.IncursSeekPenalty ? "1" : "0"));
        (int, int) tuple = TSRRecordHelpers.NativeMethods.GetSectorSizes(formatted);
        record.AddChild("Disk_Record_diskBlockSize", new PListEntry(PListValueType.Integer, tuple.Item2.ToString()));
        record.AddChild("Disk_Record_sectorSize", new PListEntry(PListValueType.Integer, tuple.Item1.ToString()));
        // SMART data is read through the drive path, but only SecondsOfUse and SmartDisabled are
        // copied from it, each formatted by string interpolation.
        SmartReader.SmartInfo smartInfo = SmartReader.GetSmartInfo(formatted);
        record.AddChild("Disk_Record_secondsOfUse", new PListEntry(PListValueType.Integer, $"{(object) smartInfo.SecondsOfUse}"));
        record.AddChild("Disk_Record_smartDisabled", new PListEntry(PListValueType.Integer, $"{(object) smartInfo.SmartDisabled}"));
        // The nested SMART status dictionary is filled with "0" for every key whatever SmartReader
        // returned, so its set of keys never changes.
        PListEntry entry1 = new PListEntry(PListValueType.Dictionary);
        entry1.AddChild("SMART_Status_Record_attributeDataValid", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_busType", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_powerOnHours", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_reallocatedSectors", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_reallocationEvents", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_temperatureKelvins", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_totalBytesRead", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_totalBytesWritten", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_rawTBR", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_rawTBW", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_criticalWarnings", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_mediaWearOutIndicator", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_passed", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_predictedFailure", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_supportsSMART", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_uncorrectableErrors", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("SMART_Status_Record_unreliableSectors", new PListEntry(PListValueType.Integer, "0"));
        record.AddChild("Disk_Record_smartRec", entry1);
        TSRRecordHelper.UnimplementedDiskRecProperties(record);
        diskRecArray.AddChild(record);
      }
    }

    public static string GetBusType(string physicalDrivePath)
    {
      switch (TSRRecordHelpers.NativeMethods.GetModelString(physicalDrivePath).ToLowerInvariant())
      {
        case var m4 when m4.Contains("nvme"):
          return "0";
        case var m3 when m3.Contains("sata"):
          return "0";
        case var m2 when m2.Contains("usb"):
          return "0";
        case var m1 when m1.Contains("scsi") || m1.Contains("sas"):
          return "0";
        case var m0 when m0.Contains("raid"):
          return "0";
        case var m4 when m4.Contains("pci") || m4.Contains("pcie"):
          return "0";
        default:
          return "0";
      }
    }

    /// <summary>
    /// Decides whether a raw total-bytes-written counter is already in bytes or still needs scaling
    /// by sectorSize. Any value larger than the disk is taken as bytes. Otherwise three conditions
    /// must all hold: the value scaled by sectorSize stays within twice the disk size, the value
    /// exceeds 100,000,000,000, and it is below twice the disk size.
    /// </summary>
    public static bool IsRawTBWInBytes(ulong rawTBW, int sectorSize, ulong diskSize)
    {
      if (rawTBW > diskSize)
        return true;
      // Example with a 1,000,000,000,000-byte disk and sectorSize 512: rawTBW 2,000,000,000,000
      // returns true at the first test. rawTBW 500,000,000,000 scales to 256,000,000,000,000, over
      // the 2,000,000,000,000 limit, so it returns false. With sectorSize 1 the same value passes
      // all three conditions and returns true.
      return (ulong) ((long) rawTBW * (long) sectorSize) <= diskSize * 2UL && rawTBW > 100000000000UL && rawTBW < diskSize * 2UL;
    }

    /// <summary>
    /// Writes a fixed list of disk-record keys that are not measured here, each set to "0"
    /// including the string-typed ones. The nested enclosure and objectRef dictionaries are filled
    /// the same way, so every disk record carries the same key set.
    /// </summary>
    private static void UnimplementedDiskRecProperties(PListEntry diskRecDict)
    {
      diskRecDict.AddChild("Disk_Record_certifyIsRandomAccess", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_certifyIsReading", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_certifyPassNumber", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_certifyTotalPasses", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_certifyVerifyErrors", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_containsRootVolume", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_diskID", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_diskLabel", new PListEntry(PListValueType.String, "0"));
      PListEntry entry1 = new PListEntry(PListValueType.Dictionary);
      entry1.AddChild("Enclosure_Info_connectionSpeed", new PListEntry(PListValueType.Integer, "0"));
      entry1.AddChild("Enclosure_Info_connectionType", new PListEntry(PListValueType.Integer, "0"));
      entry1.AddChild("Enclosure_Info_make", new PListEntry(PListValueType.Integer, "0"));
      entry1.AddChild("Enclosure_Info_model", new PListEntry(PListValueType.Integer, "0"));
      entry1.AddChild("Enclosure_Info_slotNumber", new PListEntry(PListValueType.Integer, "0"));
      entry1.AddChild("Enclosure_Info_valid", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_enclosureInfo", entry1);
      diskRecDict.AddChild("Disk_Record_driverType", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_ioErrors", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_isAPFS", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_isCoreStorage", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_multiLUN", new PListEntry(PListValueType.Integer, "0"));
      PListEntry entry2 = new PListEntry(PListValueType.Dictionary);
      entry2.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
      entry2.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
      entry2.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_objectRef", entry2);
      diskRecDict.AddChild("Disk_Record_partitionMapNeedsRepair", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_partitionMapType", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_sizeOfLargestFreePartition", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_state", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_stateCurrentOffset", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_stateProgress", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_stateSecondsRemaining", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_statusRecVersion", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_totalIOs", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_usesExtendedStatusRec", new PListEntry(PListValueType.Integer, "0"));
    }

    /// <summary>
    /// For each provider disk, appends a one-element array holding a connection dictionary whose
    /// fields and nested driver-object references are all "0". Nothing is read from the disk
    /// itself, so the output matches only the disk count and order.
    /// </summary>
    internal static void AddDiskRootedConnectionRecs(PListEntry rootedDiskRecArray)
    {
      StorageProvider storageProvider = new StorageProvider((IDeviceProvider) new LocalDeviceProvider());
      ((IStartable) storageProvider).Start();
      foreach (IDisk disk in (IEnumerable<IDisk>) ((IStorageProvider) storageProvider).Disks)
      {
        PListEntry record1 = new PListEntry(PListValueType.Array);
        PListEntry record2 = new PListEntry(PListValueType.Dictionary);
        PListEntry entry1 = new PListEntry(PListValueType.Dictionary);
        entry1.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
        entry1.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
        record2.AddChild("Connection_Record_DriverObject_leafRef", entry1);
        PListEntry entry2 = new PListEntry(PListValueType.Dictionary);
        entry2.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
        entry2.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
        entry2.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
        record2.AddChild("Connection_Record_DriverObject_rootRef", entry2);
        record2.AddChild("Connection_Record_pad", new PListEntry(PListValueType.Integer, "0"));
        record2.AddChild("Connection_Record_state", new PListEntry(PListValueType.Integer, "0"));
        record2.AddChild("Connection_Record_stripeUnitIndex", new PListEntry(PListValueType.Integer, "0"));
        record1.AddChild(record2);
        rootedDiskRecArray.AddChild(record1);
      }
    }

    /// <summary>
    /// Builds one dictionary per WMI volume that has a drive letter; volumes without a letter are
    /// not reported. Each record combines WMI properties, file-system flags, a boot check on the
    /// drive root and a name derived from the volume's partition.
    /// </summary>
    internal static void AddVolumeRecs(PListEntry volumeRecArray)
    {
      ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_Volume WHERE DriveLetter IS NOT NULL");
      foreach (ManagementObject volume in objectSearcher.Get().Cast<ManagementObject>())
      {
        string deviceId = TSRRecordHelper.GetWMIValue(volume["DeviceID"]);
        PListEntry record = new PListEntry(PListValueType.Dictionary);
        // DriveLetter arrives in a form such as "C:", so the mount point becomes "C:\", the root
        // form that GetVolumeInformation and the boot-file checks use.
        string mountPoint = (volume["DriveLetter"]?.ToString() ?? "") + "\\";
        uint volumeFlags = TSRRecordHelper.GetVolumeFlags(mountPoint);
        record.AddChild("Volume_Record_bootable", new PListEntry(PListValueType.Integer, TSRRecordHelper.CheckBootable(mountPoint)));
        // str stays empty when no partition is found, so such a volume still gets a record, with
        // an empty bsdName.
        string str = "";
        string partitionFromVolume = TSRRecordHelper.GetPartitionFromVolume(volume);
        if (partitionFromVolume != null)
        {
          int partitionNumber = TSRRecordHelper.GetPartitionNumber(partitionFromVolume);
          int diskNumberFromPartition = TSRRecordHelper.GetDiskNumberFromPartition(partitionFromVolume);
          // Example: the partition ID "Disk #1, Partition #2" gives disk 1 and partition index 1,
          // so the name is disk1s2. If only the disk number parses, the name is disk1.
          if (diskNumberFromPartition >= 0 && partitionNumber >= 0)
            str = $"disk{(object) diskNumberFromPartition}s{(object) (partitionNumber + 1)}";
          else if (diskNumberFromPartition >= 0)
            str = $"disk{(object) diskNumberFromPartition}";
          else
            break;
        }
        record.AddChild("Volume_Record_bsdName", new PListEntry(PListValueType.String, str));
        // Bit 1 of the file-system flags is reported as caseSensitive. The flags are 0 when
        // GetVolumeInformation fails, so both flag-based keys then read "0".
        record.AddChild("Volume_Record_caseSensitive", new PListEntry(PListValueType.Integer, (volumeFlags & 1U) != 0U ? "1" : "0"));
        record.AddChild("Volume_Record_encrypted", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetEncryptionStatus(deviceId)));
        TSRRecordHelper.VolumeFormat result;
        // TryParse is case-sensitive and matches enum member names, so "NTFS" gives 7 while
        // "FAT32" or "exFAT" fall through to 8. A missing FileSystem arrives as "0", which
        // TryParse reads as the numeric value 0.
        bool num = Enum.TryParse<TSRRecordHelper.VolumeFormat>(TSRRecordHelper.GetWMIValue(volume["FileSystem"]), out result);
        record.AddChild("Volume_Record_format", new PListEntry(PListValueType.Integer, num ? ((int) result).ToString() : 8.ToString()));
        // FreeSpace and Capacity are copied as WMI's decimal text, or "0" if missing.
        record.AddChild("Volume_Record_freeBytes", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(volume["FreeSpace"])));
        record.AddChild("Volume_Record_journaled", new PListEntry(PListValueType.Integer, (volumeFlags & 33554432U) != 0U ? "1" : "0"));
        record.AddChild("Volume_Record_mountPoint", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(volume["Name"])));
        record.AddChild("Volume_Record_totalBytes", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(volume["Capacity"])));
        // GetTotalDisks already returns the count as a string.
        record.AddChild("Volume_Record_totalDisks", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetTotalDisks(volume)));
        // The uuid is the text between the first '{' and the following '}' of the volume DeviceID;
        // for \\?\Volume{X}\ it is X.
        record.AddChild("Volume_Record_uuid", new PListEntry(PListValueType.String, deviceId.Split('{', '}')[1]));
        record.AddChild("Volume_Record_volumeName", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(volume["Label"])));
        TSRRecordHelper.UnimplementedVolumeRecProperties(record);
        volumeRecArray.AddChild(record);
      }
    }

    /// <summary>
    /// Writes a fixed list of volume-record keys, each set to "0", plus a nested objectRef
    /// dictionary filled the same way.
    /// </summary>
    private static void UnimplementedVolumeRecProperties(PListEntry volumeRec)
    {
      volumeRec.AddChild("Volume_Record_ioErrors", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_isAppleRAID", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_isCoreStorage", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_isCoreStorageEncrypted", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_isCoreStorageFusion", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_isSoftRAID", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_missingDisks", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_numberMountableVolumes", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_numberStripeUnits", new PListEntry(PListValueType.Integer, "0"));
      PListEntry entry = new PListEntry(PListValueType.Dictionary);
      entry.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
      entry.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
      entry.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_objectRef", entry);
      volumeRec.AddChild("Volume_Record_optimization", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_raidLevel", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_softRAIDDriverVersion.whole", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_state", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_stateCurrentOffset", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_stateEventCount", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_stateProgress", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_stateSecondsRemaining", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_stripeUnitSize", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_systemVersion.whole", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_totalIOs", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_usesExtendedStatusRec", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_validateDate", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_volumeChanged", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_volumeID", new PListEntry(PListValueType.Integer, "0"));
    }

    /// <summary>
    /// Returns the DeviceID of the first partition linked to the volume, or null when both lookups
    /// find nothing or throw. It tries the Win32_Volume association first and the drive-letter
    /// Win32_LogicalDisk association second.
    /// </summary>
    private static string GetPartitionFromVolume(ManagementObject volume)
    {
      try
      {
        // Backslashes are doubled because WQL string literals treat a backslash as an escape
        // character, and volume IDs contain several.
        string str = TSRRecordHelper.GetWMIValue(volume["DeviceID"]).Replace("\\", "\\\\");
        ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_Volume.DeviceID='" + str + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
        foreach (ManagementBaseObject managementBaseObject in objectSearcher.Get())
          return managementBaseObject["DeviceID"].ToString();
      }
      catch
      {
      }
      // Reached when the first query threw or returned no rows; exceptions from both attempts are
      // swallowed, so a WMI failure only leaves the volume name empty.
      try
      {
        // The drive letter, such as "C:", is the key of Win32_LogicalDisk and contains no
        // backslash to escape.
        string deviceId = volume["DriveLetter"]?.ToString();
        ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + deviceId + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
        foreach (ManagementBaseObject managementBaseObject in objectSearcher.Get())
          return managementBaseObject["DeviceID"].ToString();
      }
      catch
      {
      }
      return (string) null;
    }

    /// <summary>
    /// Reads the "Partition #N" part of a partition ID such as "Disk #0, Partition #1" and returns
    /// N − 1. It returns -1 when that part is missing or not a number.
    /// </summary>
    private static int GetPartitionNumber(string partitionDeviceID)
    {
      try
      {
        foreach (string str in partitionDeviceID.Split(','))
        {
          if (str.Trim().StartsWith("Partition #"))
          {
            int result;
            // Substring(11) skips the 11 characters of "Partition #", so "Partition #1" leaves "1"
            // and 0 is returned; AddVolumeRecs adds the 1 back when it builds the name.
            if (int.TryParse(str.Trim().Substring(11), out result))
              return result - 1;
          }
        }
      }
      catch
      {
      }
      return -1;
    }

    /// <summary>
    /// Reads the "Disk #N" part the same way and returns N unchanged, for example 0 for "Disk #0,
    /// Partition #1", or -1 when that part is absent.
    /// </summary>
    private static int GetDiskNumberFromPartition(string partitionDeviceID)
    {
      try
      {
        foreach (string str in partitionDeviceID.Split(','))
        {
          if (str.Trim().StartsWith("Disk #"))
          {
            int result;
            // Substring(6) drops the six characters of "Disk #".
            if (int.TryParse(str.Trim().Substring(6), out result))
              return result;
          }
        }
      }
      catch
      {
      }
      return -1;
    }

    /// <summary>
    /// Returns "1" only when a Win32_EncryptableVolume whose DeviceID occurs within the volume's
    /// DeviceID has ProtectionStatus 1. The match is a substring test and the first match decides.
    /// No match, any other status or a WMI error gives "0".
    /// </summary>
    private static string GetEncryptionStatus(string volumeDeviceID)
    {
      try
      {
        ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("root\\CIMV2\\Security\\MicrosoftVolumeEncryption", "SELECT * FROM Win32_EncryptableVolume");
        foreach (ManagementObject managementObject in objectSearcher.Get())
        {
          string str = managementObject["DeviceID"].ToString();
          if (volumeDeviceID.Contains(str))
            return Convert.ToUInt32(managementObject["ProtectionStatus"]) != 1U ? "0" : "1";
        }
      }
      catch
      {
        return "0";
      }
      return "0";
    }

    /// <summary>
    /// Counts the disk drives behind the volume by walking from the volume to its partitions and
    /// from each partition to its drives. Example: a volume on one partition of one disk gives "1".
    /// </summary>
    private static string GetTotalDisks(ManagementObject volume)
    {
      bool flag = false;
      int num = 0;
      try
      {
        string str = TSRRecordHelper.GetWMIValue(volume["DeviceID"]).Replace("\\", "\\\\");
        ManagementObjectSearcher objectSearcher1 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_Volume.DeviceID='" + str + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
        foreach (ManagementBaseObject managementBaseObject in objectSearcher1.Get())
        {
          string deviceId = managementBaseObject["DeviceID"].ToString();
          ManagementObjectSearcher objectSearcher2 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + deviceId + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
          foreach (ManagementBaseObject managementObject in objectSearcher2.Get())
          {
            // The discarded cast throws if a row is not a ManagementObject, and the surrounding
            // catch absorbs that; every drive row adds one.
            _ = (ManagementObject) managementObject;
            ++num;
          }
        }
        // flag records that the first walk found a drive. When it threw or returned no rows, the
        // drive-letter walk below counts instead.
        flag = num > 0;
      }
      catch
      {
      }
      try
      {
        if (!flag)
        {
          string deviceId1 = volume["DriveLetter"]?.ToString();
          ManagementObjectSearcher objectSearcher1 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + deviceId1 + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
          foreach (ManagementBaseObject managementBaseObject in objectSearcher1.Get())
          {
            string deviceId2 = managementBaseObject["DeviceID"].ToString();
            ManagementObjectSearcher objectSearcher2 = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + deviceId2 + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
            foreach (ManagementBaseObject managementObject in objectSearcher2.Get())
            {
              _ = (ManagementObject) managementObject;
              ++num;
            }
          }
        }
      }
      catch
      {
      }
      return num.ToString();
    }

    /// <summary>
    /// Returns the volume's file-system flags from GetVolumeInformation, or 0 when the call fails.
    /// The name and file-system buffers are filled but not used.
    /// </summary>
    private static uint GetVolumeFlags(string mountPoint)
    {
      int capacity1 = 261;
      StringBuilder lpVolumeNameBuffer = new StringBuilder(capacity1);
      int capacity2 = 261;
      StringBuilder lpFileSystemNameBuffer = new StringBuilder(capacity2);
      uint lpFileSystemFlags;
      return !TSRRecordHelpers.NativeMethods.GetVolumeInformation(mountPoint, lpVolumeNameBuffer, lpVolumeNameBuffer.Capacity, out uint _, out uint _, out lpFileSystemFlags, lpFileSystemNameBuffer, lpFileSystemNameBuffer.Capacity) ? 0U : lpFileSystemFlags;
    }

    /// <summary>
    /// Treats a volume as bootable when its root holds a bootmgr file or an EFI directory. It
    /// returns "1" or "0", and any I/O exception gives "0".
    /// </summary>
    private static string CheckBootable(string mountPoint)
    {
      try
      {
        return !File.Exists(Path.Combine(mountPoint, "bootmgr")) && !Directory.Exists(Path.Combine(mountPoint, "EFI")) ? "0" : "1";
      }
      catch
      {
        return "0";
      }
    }

    /// <summary>
    /// Appends one zero-filled connection array for each volume that each provider disk relates to,
    /// so a volume related to two disks produces two entries. No volume data is read.
    /// </summary>
    internal static void AddVolumeRootedConnectionRecs(
      PListEntry volumeRootedConnectionRecsArray)
    {
      StorageProvider storageProvider = new StorageProvider((IDeviceProvider) new LocalDeviceProvider());
      ((IStartable) storageProvider).Start();
      foreach (IDisk disk in (IEnumerable<IDisk>) ((IStorageProvider) storageProvider).Disks)
      {
        foreach (IVolume relatedVolume in disk.RelatedVolumes)
        {
          PListEntry record1 = new PListEntry(PListValueType.Array);
          PListEntry record2 = new PListEntry(PListValueType.Dictionary);
          PListEntry entry1 = new PListEntry(PListValueType.Dictionary);
          entry1.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
          entry1.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
          entry1.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
          record2.AddChild("Connection_Record_DriverObject_leafRef", entry1);
          PListEntry entry2 = new PListEntry(PListValueType.Dictionary);
          entry2.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
          entry2.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
          entry2.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
          record2.AddChild("Connection_Record_DriverObject_rootRef", entry2);
          record2.AddChild("Connection_Record_pad", new PListEntry(PListValueType.Integer, "0"));
          record2.AddChild("Connection_Record_state", new PListEntry(PListValueType.Integer, "0"));
          record2.AddChild("Connection_Record_stripeUnitIndex", new PListEntry(PListValueType.Integer, "0"));
          record1.AddChild(record2);
          volumeRootedConnectionRecsArray.AddChild(record1);
        }
      }
    }

    /// <summary>
    /// Converts a WMI property value to text and turns null into "0", which is why a missing text
    /// field such as a model or label also comes out as "0".
    /// </summary>
    private static string GetWMIValue(object obj)
    {
      if (obj == null)
        return "0";
      return obj.ToString();
    }

    /// <summary>
    /// Sends one storage property query to the drive and reads the reply as T. The query struct is
    /// copied into unmanaged memory because DeviceIoControl takes its input by pointer, and that
    /// memory is freed right after the call whether it succeeded or not. The reply lands in a
    /// 512-byte managed buffer; on failure default(T) is returned, so callers see zeros and false.
    /// </summary>
    private static T QueryStorageProperty<T>(
      SafeFileHandle handle,
      TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_ID propertyId)
      where T : struct
    {
      // QueryType 0 asks the driver for the property descriptor itself.
      TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY structure = new TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY()
      {
        PropertyId = (int) propertyId,
        QueryType = 0,
        AdditionalParameters = new byte[1]
      };
      int byteCount = Marshal.SizeOf(typeof (TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY));
      IntPtr num = Marshal.AllocHGlobal(byteCount);
      Marshal.StructureToPtr<TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY>(structure, num, false);
      byte[] lpOutBuffer = new byte[512];
      int lpBytesReturned = 0;
      bool flag = TSRRecordHelpers.NativeMethods.DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, num, byteCount, lpOutBuffer, lpOutBuffer.Length, ref lpBytesReturned, IntPtr.Zero);
      Marshal.FreeHGlobal(num);
      if (!flag)
        return new T();
      // The buffer is pinned so the garbage collector cannot move it while PtrToStructure reads
      // from its address. T is read from the start of the buffer, and the pin is released right
      // after.
      GCHandle gcHandle = GCHandle.Alloc((object) lpOutBuffer, GCHandleType.Pinned);
      T structure1 = Marshal.PtrToStructure<T>(gcHandle.AddrOfPinnedObject());
      gcHandle.Free();
      return structure1;
    }

    /// <summary>
    /// Format codes written to the report: a parsed file-system name maps to its member's ordinal
    /// (NTFS is 7), and MaxVolumeFormat shares the value 8 with Other, the code AddVolumeRecs
    /// writes for names that do not parse.
    /// </summary>
    public enum VolumeFormat
    {
      HFSPlus,
      HFSPlusCaseSensitive,
      UFS,
      MSDOS,
      ExFAT,
      CoreStorage,
      APFS,
      NTFS,
      Other,
      MaxVolumeFormat = 8,
    }
  }
}
