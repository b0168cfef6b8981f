/*
 * Holds one connection record that links a driver object's leaf and root references, each kept as
 * a string-to-int map, plus pad, state and stripe-unit index numbers.
 */
using System.Collections.Generic;

namespace Diagnostics.Models
{
    class TSRRootedConnectionRecModel
    {
        public Dictionary<string, int> Connection_Record_DriverObject_leafRef { get; set; }
        public Dictionary<string, int> Connection_Record_DriverObject_rootRef { get; set; }
        public int Connection_Record_pad { get; set; }
        public int Connection_Record_state { get; set; }
        public int Connection_Record_stripeUnitIndex { get; set; }

        /// <summary>
        /// Both maps start empty, so entries can be added at once without a null check.
        /// </summary>
        public TSRRootedConnectionRecModel()
        {
            Connection_Record_DriverObject_leafRef = new Dictionary<string, int>();
            Connection_Record_DriverObject_rootRef = new Dictionary<string, int>();
        }
    }
}
