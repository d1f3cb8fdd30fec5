/*
 * Records snapshots of copy, print, scan and fax counters for a copier together with a time stamp,
 * in a list where steps can be marked and then copied out or removed as a group. Every public Add
 * ends in the private Add, which writes the values field by field into a new step. The counter
 * groups are structs, so each step holds its own values rather than a reference to the source.
 */
using System;
using System.Collections.Generic;
using System.Collections;

namespace RENSALIN
{
    /// <summary>
    /// One recorded snapshot; Selected marks it for GetAllSelected and RemoveAllSelected.
    /// </summary>
    public class CountersUndoStep
    {
        public FormatsCounters Counters;
        public DateTime DoTime;
        public UInt16 CopierNo;
        public bool Selected;
    }

    public class CountersUndoStepCollection : CollectionBase
    {
        /// <summary>
        /// Counters and its members are struct fields, so each assignment writes straight into the
        /// new step's own storage; Selected starts false for every step added.
        /// </summary>
        private void Add(CopyCounters cop, PrintCounters prn, UInt32 scn, UInt32 fax, UInt16 no, DateTime time)
        {
            CountersUndoStep temp = new CountersUndoStep();
            temp.Counters.Copies.A4_sw = cop.A4_sw;
            temp.Counters.Copies.A3_sw = cop.A3_sw;
            temp.Counters.Copies.A4_1C = cop.A4_1C;
            temp.Counters.Copies.A3_1C = cop.A3_1C;
            temp.Counters.Copies.A4_Color = cop.A4_Color;
            temp.Counters.Copies.A3_Color = cop.A3_Color;
            temp.Counters.Prints.A4_sw = prn.A4_sw;
            temp.Counters.Prints.A3_sw = prn.A3_sw;
            temp.Counters.Prints.A4_Color = prn.A4_Color;
            temp.Counters.Prints.A3_Color = prn.A3_Color;
            temp.Counters.Scans = scn;
            temp.Counters.Faxes = fax;
            temp.CopierNo = no;
            temp.DoTime = time;
            temp.Selected = false;
            List.Add(temp);
        }

        public void Add(Counters counter, UInt16 CopierNo)
        {
            Add(counter.Copies.CopyCounters,
                counter.Prints.PrintCounters,
                counter.Scans, counter.Faxes, CopierNo, DateTime.Now);
        }

        /// <summary>
        /// Each step is re-added through Add(CountersUndoStep), so the copies get Selected false
        /// and new objects, even when the source steps were selected.
        /// </summary>
        public void Add(CountersUndoStepCollection undosteps)
        {
            foreach (CountersUndoStep step in undosteps)
            {
                Add(step);
            }
        }

        public void Add(CountersUndoStep undostep)
        {
            Add(undostep.Counters.Copies,
                undostep.Counters.Prints,
                undostep.Counters.Scans, undostep.Counters.Faxes, undostep.CopierNo, undostep.DoTime);
        }
        
        /// <summary>
        /// The result holds new step objects with the same counters, copier number and time but
        /// Selected false, so changing them leaves this collection untouched.
        /// </summary>
        public CountersUndoStepCollection GetAllSelected()
        {
            CountersUndoStepCollection steps = new CountersUndoStepCollection();
            foreach (CountersUndoStep step in List)
            {
                if (step.Selected)
                {
                    steps.Add(step);
                }
            }
            return steps;
        }

        public void RemoveAllSelected()
        {
            // Runs from the end so that removing an item does not shift the indices still to be
            // visited.
            for (int i = List.Count - 1; i >= 0; i--)
            {
                if (((CountersUndoStep)List[i]).Selected)
                    RemoveAt(i);
            }
        }
    }

    /// <summary>
    /// Kopienzähler eines Schrittes als Wert
    /// </summary>
    public struct CopyCounters
    {
        public uint A4_sw;
        public uint A3_sw;
        public uint A4_1C;
        public uint A3_1C;
        public uint A4_Color;
        public uint A3_Color;
    }

    /// <summary>
    /// Druckzähler eines Schrittes als Wert
    /// </summary>
    public struct PrintCounters
    {
        public uint A4_sw;
        public uint A3_sw;
        public uint A4_Color;
        public uint A3_Color;
    }

    /// <summary>
    /// Alle Zähler eines Schrittes als Wert, so dass ein neuer Schritt sofort beschrieben werden kann
    /// </summary>
    public struct FormatsCounters
    {
        public CopyCounters Copies;
        public PrintCounters Prints;
        public uint Scans;
        public uint Faxes;
    }
}
