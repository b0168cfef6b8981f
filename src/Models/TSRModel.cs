/*
 * Gathers one report's values in a single object: whole-number settings and counters, text fields,
 * raw byte buffers, and arrays of disk records, volume records and their connection records. The
 * properties only store these values; nothing here parses or checks them.
 */
using System.Collections.Generic;

namespace Diagnostics.Models
{
    class TSRModel
    {
        public int ActivationMode { get; set; }
        public int BootVolumeReadOnly { get; set; }
        public int BytesOfRAM { get; set; }
        public int DateSeconds { get; set; }
        public byte[] Debug__log { get; set; }
        public TSRDiskRecordModel[] DiskRecs { get; set; }
        /// <summary>
        /// Connection records for disks and for volumes are kept in separate arrays, both of
        /// TSRRootedConnectionRecModel.
        /// </summary>
        public TSRRootedConnectionRecModel[] DiskRootedConnectionRecs { get; set; }
        public int DiskSleepDelay { get; set; }
        public byte[] DriverPreferences__plist { get; set; }
        public string EmailAddress { get; set; }
        public byte[] EmailPreferences__plist { get; set; }
        public int ExpirationDate { get; set; }
        public int GMTOffset { get; set; }
        public int InstalledDriverVersion { get; set; }
        public int LicenseType { get; set; }
        public int MacISA { get; set; }
        public string MacName { get; set; }
        public string MacSerialNumber { get; set; }
        public string MacType { get; set; }
        public byte[] MonitorExclusionList__plist { get; set; }
        public int SecondsRemaining { get; set; }
        public int SleepDelay { get; set; }
        public int BeltaNiaFirstRunDateSeconds { get; set; }
        public byte[] BeltaNia__log { get; set; }
        public byte[] BeltaNia_Email__log { get; set; }
        public int SubscriptionActive { get; set; }
        public int SystemUptime { get; set; }
        public int SystemVersion { get; set; }
        public int ToolVersion { get; set; }
        public string Username { get; set; }
        public TSRVolumeRecModel[] VolumeRecords { get; set; }
        public TSRRootedConnectionRecModel[] VolumeRootedConnectionRecs { get; set; }
        public byte[] com__beltania__BeltaNiaMonitor__plist { get; set; }
        public byte[] com__beltania__beltania__plist { get; set; }
        /// <summary>
        /// Unlike the single byte arrays around it, this is a list of buffers, so any number of
        /// entries can be appended.
        /// </summary>
        public List<byte[]> diskInd_pmap { get; set; }
        public byte[] DiskList__txt { get; set; }
        public byte[] IOReg__txt { get; set; }
        public byte[] KextStat__txt { get; set; }
        public byte[] system__log { get; set; }

        /// <summary>
        /// Only diskInd_pmap is created here; every array, byte buffer and string starts null until
        /// assigned, so readers need null checks.
        /// </summary>
        public TSRModel()
        {
            diskInd_pmap = new List<byte[]>();
        }
    }
}
