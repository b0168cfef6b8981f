/*
 * Describes one volume for the report: names, mount point, UUID, flags held as ints, RAID layout,
 * state progress, and capacity and I/O counters. Callers fill in the object reference map and the
 * single-value fields; the class only stores them.
 */
using System.Collections.Generic;

namespace Diagnostics.Models
{
    class TSRVolumeRecModel
    {
        public int Volume_Record_Bootable { get; set; }
        public string Volume_Record_bsdName { get; set; }
        public int Volume_Record_caseSensitive { get; set; }
        public int Volume_Record_encrypted { get; set; }
        public int Volume_Record_format { get; set; }
        /// <summary>
        /// Byte counts here are int, so no value above 2,147,483,647 (just under 2 GiB) can be held
        /// as is; freeBytes and totalBytes share this range.
        /// </summary>
        public int Volume_Record_freeBytes { get; set; }
        public int Volume_Record_ioErrors { get; set; }
        /// <summary>
        /// The is... flags and similar fields are int, not bool, so any nonzero value is kept as
        /// given rather than narrowed to true or false.
        /// </summary>
        public int Volume_Record_isAppleRAID { get; set; }
        public int Volume_Record_isCoreStorage { get; set; }
        public int Volume_Record_isCoreStorageEncrypted { get; set; }
        public int Volume_Record_isCoreStorageFusion { get; set; }
        public int Volume_Record_isBeltaNia { get; set; }
        public int Volume_Record_journaled { get; set; }
        public int Volume_Record_missingDisks { get; set; }
        public string Volume_Record_mountPoint { get; set; }
        public int Volume_Record_numberMountableVolumes { get; set; }
        public int Volume_Record_numberStripeUnits { get; set; }
        public Dictionary<string, int> Volume_Record_objectRef { get; set; }
        public int Volume_Record_optimization { get; set; }
        public int Volume_Record_raidLevel { get; set; }
        public int Volume_Record_beltaNiaDriverVersion__whole { get; set; }
        public int Volume_Record_state { get; set; }
        public int Volume_Record_stateCurrentOffset { get; set; }
        public int Volume_Record_stateEventCount { get; set; }
        public int Volume_Record_stateProgress { get; set; }
        public int Volume_Record_stateSecondsRemaining { get; set; }
        public int Volume_Record_stripeUnitSize { get; set; }
        public int Volume_Record_systemVersion__whole { get; set; }
        public int Volume_Record_totalBytes { get; set; }
        public int Volume_Record_totalDisks { get; set; }
        public int Volume_Record_totalIOs { get; set; }
        public int Volume_Record_usesExtendedStatusRec { get; set; }
        public string Volume_Record_uuid { get; set; }
        public int Volume_Record_validateDate { get; set; }
        public int Volume_Record_volumeChanged { get; set; }
        public int Volume_Record_volumeID { get; set; }
        public string Volume_Record_volumeName { get; set; }

        /// <summary>
        /// Only the object reference map is created here, empty; strings such as bsdName,
        /// mountPoint, uuid and volumeName stay null until set.
        /// </summary>
        public TSRVolumeRecModel()
        {
            Volume_Record_objectRef = new Dictionary<string, int>();
        }
    }
}
