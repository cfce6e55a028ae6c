/*
 * Plain data holder: six public string fields and one DateTime, with no behavior.
 */
using System;
using CommLibrary;

namespace GarmeZo
{
    class LinxData
    {
        public string Empid;
        public string Lot;
        public string Location;
        public string Scrap;
        public string Qty;
        public string Dept;
        public DateTime Date;
    }
}
