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
      StorageProvider storageProvider = new StorageProvider(new LocalDeviceProvider());
      ((IStartable) storageProvider).Start();
      foreach (IDisk disk in ((IStorageProvider) storageProvider).Disks)
      {
        SafeFileHandle physicalDrive = TSRRecordHelpers.NativeMethods.CreateFile(disk.DeviceInterface.FilePath, FileAccess.Read, FileShare.ReadWrite, IntPtr.Zero, FileMode.Open, 0, IntPtr.Zero);
        if (physicalDrive.IsInvalid)
          continue;
        // This path reuses the provider's device number, so the disk{N} name written below and
        // \\.\PHYSICALDRIVE{N} name the same drive. The sector-size and SMART helpers receive this
        // path rather than the open handle.
        string physicalDrivePath = $"\\\\.\\PHYSICALDRIVE{disk.DeviceNumber}";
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
        record.AddChild("Disk_Record_bsdName", new PListEntry(PListValueType.String, $"disk{disk.DeviceNumber}"));
        record.AddChild("Disk_Record_totalBytes", new PListEntry(PListValueType.Integer, disk.Size.ToString()));
        // Win32_DiskDrive.Index is matched to the provider's device number, which ties this WMI
        // row to the same drive as the handle.
        ManagementObjectSearcher driveSearcher = new ManagementObjectSearcher($"SELECT * FROM win32_DiskDrive WHERE Index = {disk.DeviceNumber}");
        // Only the first matching row is used because of the break at the end of the body. If no
        // row matches, the identity, model, serial, firmware and free-bytes keys are all missing
        // from this record.
        foreach (ManagementBaseObject drive in driveSearcher.Get())
        {
          PListEntry diskIdentity = new PListEntry(PListValueType.Dictionary);
          // GetWMIValue turns a missing SCSI property into "0", so a drive without SCSI addressing
          // reports 0 for bus, unit and target.
          diskIdentity.AddChild("Disk_Identity_busID", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(drive["SCSIBus"])));
          diskIdentity.AddChild("Disk_Identity_lun", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(drive["SCSILogicalUnit"])));
          diskIdentity.AddChild("Disk_Identity_targetID", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetWMIValue(drive["SCSITargetId"])));
          // BusType comes from the device-descriptor query, not from WMI, so it holds its default
          // value when that query failed.
          diskIdentity.AddChild("Disk_Identity_type", new PListEntry(PListValueType.Integer, storageDeviceDescriptor.BusType.ToString()));
          record.AddChild("Disk_Record_diskIdent", diskIdentity);
          record.AddChild("Disk_Record_model", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(drive["Model"])));
          record.AddChild("Disk_Record_serialNumber", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(drive["SerialNumber"])));
          // Trim strips leading and trailing whitespace from the firmware text; a missing value
          // arrives as "0" and is kept as it is.
          record.AddChild("Disk_Record_firmware", new PListEntry(PListValueType.String, TSRRecordHelper.GetWMIValue(drive["FirmwareRevision"]).Trim()));
          // logicalDiskBytes sums the sizes of every logical disk found on this drive's
          // partitions, and what remains of the drive size is reported as free bytes.
          ulong logicalDiskBytes = 0;
          // Walks from the drive to its partitions (Win32_DiskDriveToDiskPartition), then from
          // each partition to its logical disks (Win32_LogicalDiskToPartition); a partition with
          // no associated logical disk adds nothing.
          ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher($"ASSOCIATORS OF {{Win32_DiskDrive.DeviceID='{drive["DeviceID"].ToString().Replace("\\", "\\\\")}'}} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
          foreach (ManagementBaseObject partition in partitionSearcher.Get())
          {
            ManagementObjectSearcher logicalDiskSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partition["DeviceID"].ToString() + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
            foreach (ManagementBaseObject logicalDisk in logicalDiskSearcher.Get())
              logicalDiskBytes += Convert.ToUInt64(logicalDisk["Size"]);
          }
          // Example: a 500,000,000,000-byte drive with logical disks of 200,000,000,000 and
          // 250,000,000,000 bytes reports 50,000,000,000, so space in partitions without a logical
          // disk counts as free. Convert.ToUInt64 turns a null Size into 0.
          record.AddChild("Disk_Record_freeBytes", new PListEntry(PListValueType.Integer, (Convert.ToUInt64(drive["Size"]) - logicalDiskBytes).ToString()));
          break;
        }
        DeviceLocationHelper.GetConnectionTypeForDisk(disk.DeviceNumber);
        // The connection type is looked up by device number in DeviceLocationHelper and stored as
        // a string.
        record.AddChild("Disk_Record_deviceLocation", new PListEntry(PListValueType.String, DeviceLocationHelper.GetConnectionTypeForDisk(disk.DeviceNumber)));
        // MaximumTransferLength comes from the adapter descriptor, so it is 0 when that query
        // failed.
        record.AddChild("Disk_Record_maxTransferSize", new PListEntry(PListValueType.Integer, storageAdapterDescriptor.MaximumTransferLength.ToString()));
        record.AddChild("Disk_Record_trimEnabled", new PListEntry(PListValueType.Integer, !trimEnabled ? "0" : "1"));
        record.AddChild("Disk_Record_supportsTrim", new PListEntry(PListValueType.Integer, !trimEnabled ? "0" : "1"));
        // A drive without a seek penalty is solid-state; a failed query (Version 0) gives "0".
        record.AddChild("Disk_Record_ssdMedia", new PListEntry(PListValueType.Integer, seekPenalty.Version != 0U && !seekPenalty.IncursSeekPenalty ? "1" : "0"));
        (int, int) sectorSizes = TSRRecordHelpers.NativeMethods.GetSectorSizes(physicalDrivePath);
        record.AddChild("Disk_Record_diskBlockSize", new PListEntry(PListValueType.Integer, sectorSizes.Item2.ToString()));
        record.AddChild("Disk_Record_sectorSize", new PListEntry(PListValueType.Integer, sectorSizes.Item1.ToString()));
        // SMART data is read through the drive path, but only SecondsOfUse and SmartDisabled are
        // copied from it, each formatted by string interpolation.
        SmartReader.SmartInfo smartInfo = SmartReader.GetSmartInfo(physicalDrivePath);
        record.AddChild("Disk_Record_secondsOfUse", new PListEntry(PListValueType.Integer, $"{smartInfo.SecondsOfUse}"));
        record.AddChild("Disk_Record_smartDisabled", new PListEntry(PListValueType.Integer, $"{smartInfo.SmartDisabled}"));
        // The nested SMART status dictionary is filled with "0" for every key whatever SmartReader
        // returned, so its set of keys never changes.
        PListEntry smartStatus = new PListEntry(PListValueType.Dictionary);
        smartStatus.AddChild("SMART_Status_Record_attributeDataValid", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_busType", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_powerOnHours", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_reallocatedSectors", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_reallocationEvents", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_temperatureKelvins", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_totalBytesRead", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_totalBytesWritten", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_rawTBR", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_rawTBW", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_criticalWarnings", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_mediaWearOutIndicator", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_passed", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_predictedFailure", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_supportsSMART", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_uncorrectableErrors", new PListEntry(PListValueType.Integer, "0"));
        smartStatus.AddChild("SMART_Status_Record_unreliableSectors", new PListEntry(PListValueType.Integer, "0"));
        record.AddChild("Disk_Record_smartRec", smartStatus);
        TSRRecordHelper.UnimplementedDiskRecProperties(record);
        diskRecArray.AddChild(record);
      }
    }

    public static string GetBusType(string physicalDrivePath)
    {
      switch (TSRRecordHelpers.NativeMethods.GetModelString(physicalDrivePath).ToLowerInvariant())
      {
        case var model when model.Contains("nvme"):
          return "0";
        case var model when model.Contains("sata"):
          return "0";
        case var model when model.Contains("usb"):
          return "0";
        case var model when model.Contains("scsi") || model.Contains("sas"):
          return "0";
        case var model when model.Contains("raid"):
          return "0";
        case var model when model.Contains("pci") || model.Contains("pcie"):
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
      PListEntry enclosureInfo = new PListEntry(PListValueType.Dictionary);
      enclosureInfo.AddChild("Enclosure_Info_connectionSpeed", new PListEntry(PListValueType.Integer, "0"));
      enclosureInfo.AddChild("Enclosure_Info_connectionType", new PListEntry(PListValueType.Integer, "0"));
      enclosureInfo.AddChild("Enclosure_Info_make", new PListEntry(PListValueType.Integer, "0"));
      enclosureInfo.AddChild("Enclosure_Info_model", new PListEntry(PListValueType.Integer, "0"));
      enclosureInfo.AddChild("Enclosure_Info_slotNumber", new PListEntry(PListValueType.Integer, "0"));
      enclosureInfo.AddChild("Enclosure_Info_valid", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_enclosureInfo", enclosureInfo);
      diskRecDict.AddChild("Disk_Record_driverType", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_ioErrors", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_isAPFS", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_isCoreStorage", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_multiLUN", new PListEntry(PListValueType.Integer, "0"));
      PListEntry objectRef = new PListEntry(PListValueType.Dictionary);
      objectRef.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
      objectRef.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
      objectRef.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
      diskRecDict.AddChild("Disk_Record_objectRef", objectRef);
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
      StorageProvider storageProvider = new StorageProvider(new LocalDeviceProvider());
      ((IStartable) storageProvider).Start();
      foreach (IDisk disk in ((IStorageProvider) storageProvider).Disks)
      {
        PListEntry connectionArray = new PListEntry(PListValueType.Array);
        PListEntry connectionRecord = new PListEntry(PListValueType.Dictionary);
        PListEntry leafRef = new PListEntry(PListValueType.Dictionary);
        leafRef.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
        leafRef.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
        leafRef.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
        connectionRecord.AddChild("Connection_Record_DriverObject_leafRef", leafRef);
        PListEntry rootRef = new PListEntry(PListValueType.Dictionary);
        rootRef.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
        rootRef.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
        rootRef.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
        connectionRecord.AddChild("Connection_Record_DriverObject_rootRef", rootRef);
        connectionRecord.AddChild("Connection_Record_pad", new PListEntry(PListValueType.Integer, "0"));
        connectionRecord.AddChild("Connection_Record_state", new PListEntry(PListValueType.Integer, "0"));
        connectionRecord.AddChild("Connection_Record_stripeUnitIndex", new PListEntry(PListValueType.Integer, "0"));
        connectionArray.AddChild(connectionRecord);
        rootedDiskRecArray.AddChild(connectionArray);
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
        // bsdName stays empty when no partition is found, so such a volume still gets a record,
        // with an empty bsdName.
        string bsdName = "";
        string partitionFromVolume = TSRRecordHelper.GetPartitionFromVolume(volume);
        if (partitionFromVolume != null)
        {
          int partitionNumber = TSRRecordHelper.GetPartitionNumber(partitionFromVolume);
          int diskNumberFromPartition = TSRRecordHelper.GetDiskNumberFromPartition(partitionFromVolume);
          // Example: the partition ID "Disk #1, Partition #2" gives disk 1 and partition index 1,
          // so the name is disk1s2. If only the disk number parses, the name is disk1.
          if (diskNumberFromPartition >= 0 && partitionNumber >= 0)
            bsdName = $"disk{diskNumberFromPartition}s{partitionNumber + 1}";
          else if (diskNumberFromPartition >= 0)
            bsdName = $"disk{diskNumberFromPartition}";
          else
            break;
        }
        record.AddChild("Volume_Record_bsdName", new PListEntry(PListValueType.String, bsdName));
        // Bit 1 of the file-system flags is reported as caseSensitive. The flags are 0 when
        // GetVolumeInformation fails, so both flag-based keys then read "0".
        record.AddChild("Volume_Record_caseSensitive", new PListEntry(PListValueType.Integer, (volumeFlags & 1U) != 0U ? "1" : "0"));
        record.AddChild("Volume_Record_encrypted", new PListEntry(PListValueType.Integer, TSRRecordHelper.GetEncryptionStatus(deviceId)));
        TSRRecordHelper.VolumeFormat format;
        // TryParse is case-sensitive and matches enum member names, so "NTFS" gives 7 while
        // "FAT32" or "exFAT" fall through to 8. A missing FileSystem arrives as "0", which
        // TryParse reads as the numeric value 0.
        bool isKnownFormat = Enum.TryParse<TSRRecordHelper.VolumeFormat>(TSRRecordHelper.GetWMIValue(volume["FileSystem"]), out format);
        record.AddChild("Volume_Record_format", new PListEntry(PListValueType.Integer, isKnownFormat ? ((int) format).ToString() : ((int) TSRRecordHelper.VolumeFormat.Other).ToString()));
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
      PListEntry objectRef = new PListEntry(PListValueType.Dictionary);
      objectRef.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
      objectRef.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
      objectRef.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
      volumeRec.AddChild("Volume_Record_objectRef", objectRef);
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
        string volumeId = TSRRecordHelper.GetWMIValue(volume["DeviceID"]).Replace("\\", "\\\\");
        ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_Volume.DeviceID='" + volumeId + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
        foreach (ManagementBaseObject partition in objectSearcher.Get())
          return partition["DeviceID"].ToString();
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
        string driveLetter = volume["DriveLetter"]?.ToString();
        ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveLetter + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
        foreach (ManagementBaseObject partition in objectSearcher.Get())
          return partition["DeviceID"].ToString();
      }
      catch
      {
      }
      return null;
    }

    /// <summary>
    /// Reads the "Partition #N" part of a partition ID such as "Disk #0, Partition #1" and returns
    /// N − 1. It returns -1 when that part is missing or not a number.
    /// </summary>
    private static int GetPartitionNumber(string partitionDeviceID)
    {
      try
      {
        foreach (string part in partitionDeviceID.Split(','))
        {
          if (part.Trim().StartsWith("Partition #"))
          {
            int result;
            // Substring(11) skips the 11 characters of "Partition #", so "Partition #1" leaves "1"
            // and 0 is returned; AddVolumeRecs adds the 1 back when it builds the name.
            if (int.TryParse(part.Trim().Substring(11), out result))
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
        foreach (string part in partitionDeviceID.Split(','))
        {
          if (part.Trim().StartsWith("Disk #"))
          {
            int result;
            // Substring(6) drops the six characters of "Disk #".
            if (int.TryParse(part.Trim().Substring(6), out result))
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
          string encryptableDeviceId = managementObject["DeviceID"].ToString();
          if (volumeDeviceID.Contains(encryptableDeviceId))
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
      bool foundDrives = false;
      int diskCount = 0;
      try
      {
        string volumeId = TSRRecordHelper.GetWMIValue(volume["DeviceID"]).Replace("\\", "\\\\");
        ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_Volume.DeviceID='" + volumeId + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
        foreach (ManagementBaseObject partition in partitionSearcher.Get())
        {
          string partitionId = partition["DeviceID"].ToString();
          ManagementObjectSearcher driveSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
          foreach (ManagementBaseObject drive in driveSearcher.Get())
          {
            // The discarded cast throws if a row is not a ManagementObject, and the surrounding
            // catch absorbs that; every drive row adds one.
            _ = (ManagementObject) drive;
            ++diskCount;
          }
        }
        // foundDrives records that the first walk found a drive. When it threw or returned no
        // rows, the drive-letter walk below counts instead.
        foundDrives = diskCount > 0;
      }
      catch
      {
      }
      try
      {
        if (!foundDrives)
        {
          string driveLetter = volume["DriveLetter"]?.ToString();
          ManagementObjectSearcher partitionSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_LogicalDisk.DeviceID='" + driveLetter + "'} WHERE AssocClass = Win32_LogicalDiskToPartition");
          foreach (ManagementBaseObject partition in partitionSearcher.Get())
          {
            string partitionId = partition["DeviceID"].ToString();
            ManagementObjectSearcher driveSearcher = new ManagementObjectSearcher("ASSOCIATORS OF {Win32_DiskPartition.DeviceID='" + partitionId + "'} WHERE AssocClass = Win32_DiskDriveToDiskPartition");
            foreach (ManagementBaseObject drive in driveSearcher.Get())
            {
              _ = (ManagementObject) drive;
              ++diskCount;
            }
          }
        }
      }
      catch
      {
      }
      return diskCount.ToString();
    }

    /// <summary>
    /// Returns the volume's file-system flags from GetVolumeInformation, or 0 when the call fails.
    /// The name and file-system buffers are filled but not used.
    /// </summary>
    private static uint GetVolumeFlags(string mountPoint)
    {
      StringBuilder lpVolumeNameBuffer = new StringBuilder(261);
      StringBuilder lpFileSystemNameBuffer = new StringBuilder(261);
      return !TSRRecordHelpers.NativeMethods.GetVolumeInformation(mountPoint, lpVolumeNameBuffer, lpVolumeNameBuffer.Capacity, out uint _, out uint _, out uint lpFileSystemFlags, lpFileSystemNameBuffer, lpFileSystemNameBuffer.Capacity) ? 0U : lpFileSystemFlags;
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
      StorageProvider storageProvider = new StorageProvider(new LocalDeviceProvider());
      ((IStartable) storageProvider).Start();
      foreach (IDisk disk in ((IStorageProvider) storageProvider).Disks)
      {
        foreach (IVolume relatedVolume in disk.RelatedVolumes)
        {
          PListEntry connectionArray = new PListEntry(PListValueType.Array);
          PListEntry connectionRecord = new PListEntry(PListValueType.Dictionary);
          PListEntry leafRef = new PListEntry(PListValueType.Dictionary);
          leafRef.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
          leafRef.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
          leafRef.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
          connectionRecord.AddChild("Connection_Record_DriverObject_leafRef", leafRef);
          PListEntry rootRef = new PListEntry(PListValueType.Dictionary);
          rootRef.AddChild("Driver_Object_objectNumber", new PListEntry(PListValueType.Integer, "0"));
          rootRef.AddChild("Driver_Object_objectPtr", new PListEntry(PListValueType.Integer, "0"));
          rootRef.AddChild("Driver_Object_pad", new PListEntry(PListValueType.Integer, "0"));
          connectionRecord.AddChild("Connection_Record_DriverObject_rootRef", rootRef);
          connectionRecord.AddChild("Connection_Record_pad", new PListEntry(PListValueType.Integer, "0"));
          connectionRecord.AddChild("Connection_Record_state", new PListEntry(PListValueType.Integer, "0"));
          connectionRecord.AddChild("Connection_Record_stripeUnitIndex", new PListEntry(PListValueType.Integer, "0"));
          connectionArray.AddChild(connectionRecord);
          volumeRootedConnectionRecsArray.AddChild(connectionArray);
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
      TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY query = new TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY()
      {
        PropertyId = (int) propertyId,
        QueryType = 0,
        AdditionalParameters = new byte[1]
      };
      int querySize = Marshal.SizeOf(typeof (TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY));
      IntPtr queryPointer = Marshal.AllocHGlobal(querySize);
      Marshal.StructureToPtr<TSRRecordHelpers.NativeMethods.STORAGE_PROPERTY_QUERY>(query, queryPointer, false);
      byte[] lpOutBuffer = new byte[512];
      int lpBytesReturned = 0;
      bool succeeded = TSRRecordHelpers.NativeMethods.DeviceIoControl(handle, IOCTL_STORAGE_QUERY_PROPERTY, queryPointer, querySize, lpOutBuffer, lpOutBuffer.Length, ref lpBytesReturned, IntPtr.Zero);
      Marshal.FreeHGlobal(queryPointer);
      if (!succeeded)
        return new T();
      // The buffer is pinned so the garbage collector cannot move it while PtrToStructure reads
      // from its address. T is read from the start of the buffer, and the pin is released right
      // after.
      GCHandle gcHandle = GCHandle.Alloc(lpOutBuffer, GCHandleType.Pinned);
      T descriptor = Marshal.PtrToStructure<T>(gcHandle.AddrOfPinnedObject());
      gcHandle.Free();
      return descriptor;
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
