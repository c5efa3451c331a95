/*
 * A plain record whose properties of several types are each freely readable and settable.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.Skyline.DataStore.Tests
{
    public class Record
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public int Value { get; set; }
        public double Score { get; set; }
        public DateTime Time { get; set; }
        public DayOfWeek Day { get; set; }
        /// <summary>
        /// Tags stays null until assigned, because nothing creates the dictionary.
        /// </summary>
        public Dictionary<string, string> Tags { get; set; }
        public string Extra { get; set; }
    }
}
