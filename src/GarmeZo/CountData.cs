/*
 * Carries one controller record that ParseCountData fills and OptoProcess writes into workdata and
 * workschd.
 */
using System;

namespace GarmeZo
{
    class CountData
    {
        public string Type;
        public DateTime StartDate;
        public int StartTime;
        public DateTime EndDate;
        public int EndTime;
        public int Count;
        /// <summary>
        /// Built as "M00" plus the line number padded to three digits, so 8 gives "M00008".
        /// </summary>
        public string Machine;
    }
}
