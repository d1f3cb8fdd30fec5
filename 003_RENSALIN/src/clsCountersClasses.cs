/*
 * Holds page counters for copiers and customers. copies has six A4/A3 counters in black-and-white,
 * single-colour and full-colour; prints has four A4/A3 counters in black-and-white and colour;
 * Counters groups both with scans and faxes. Customer keeps its own counters, a list of further
 * Customer objects whose counters and amounts are added into its totals, and optionally an undo
 * history of the increments it received. Adding a Counters to a customer can record an undo step,
 * trims the history to a limit and adds the values; removing selected steps subtracts their
 * counters again. Clone and the + and - operators return new objects.
 */
using System.Collections.Generic;
using System;
using System.Runtime.Serialization;

namespace RENSALIN
{
    /// <summary>
    /// Zählerstände eines Kopierers
    /// </summary>
    public class Counters
    {
        public uint Scans;
        public uint Faxes;
        /// <summary>
        /// Each Counters owns its copies and prints objects; Clone and + do not share them with the
        /// source.
        /// </summary>
        public copies Copies = new copies();
        public prints Prints = new prints();

        /// <summary>
        /// ctor
        /// </summary>
        public Counters()
        {
            Reset();
        }

        /// <summary>
        /// Alle Zähler auf 0 setzen
        /// </summary>
        public void Reset()
        {
            Copies.Reset();
            Prints.Reset();
            Scans = 0;
            Faxes = 0;
        }

        /// <summary>
        /// Summe aller Seiten
        /// </summary>
        public uint TotalPages
        {
            // Sum of every copy, print, scan and fax counter.
            get { return Copies.TotalPages + Prints.TotalPages + Scans + Faxes; }
        }

        public uint CopiesPrintA4bw
        {
            get { return Copies.A4_sw + Prints.A4_sw; }
        }

        public uint CopiesPrintA3bw
        {
            get { return Copies.A3_sw + Prints.A3_sw; }
        }

        public uint CopiesPrintA4cl
        {
            // Colour totals combine single-colour and full-colour copies with colour prints: 2
            // single-colour, 3 full-colour and 5 printed A4 pages give 10.
            get { return Copies.A4_1C + Copies.A4_Color + Prints.A4_Color; }
        }

        public uint CopiesPrintA3cl
        {
            get { return Copies.A3_1C + Copies.A3_Color + Prints.A3_Color; }
        }

        public Counters Clone()
        {
            // MemberwiseClone on copies and prints duplicates all their uint fields, so the clone
            // is independent of this instance.
            return new Counters() { Copies = Copies.Clone(), Prints = Prints.Clone(), Scans = Scans, Faxes = Faxes };
        }

        /// <summary>
        /// Returns a new Counters; neither operand is changed.
        /// </summary>
        public static Counters operator +(Counters cnt1, Counters cnt2)
        {
            Counters result = cnt1.Clone();
            result.Copies += cnt2.Copies.Clone();
            result.Prints += cnt2.Prints.Clone();
            result.Scans += cnt2.Scans;
            result.Faxes += cnt2.Faxes;
            return result;
        }

        /// <summary>
        /// Sind alle Zähler 0
        /// </summary>
        public bool IsZero
        {
            get { return Copies.IsZero && Prints.IsZero && Scans == 0 && Faxes == 0; }
        }
    }

    /// <summary>
    /// Kunde mit Zählerständen und Undo-Schritten
    /// </summary>
    [Serializable]
    public class Customer : ISerializable
    {
        public uint Scans;
        public uint Faxes;
        public string Name;
        public string InfoText;
        public ushort CopierNo;
        public decimal ToPay;
        /// <summary>
        /// Null until the first Add with a non-zero undo limit creates it.
        /// </summary>
        public CountersUndoStepCollection UndoSteps;
        public copies Copies = new copies();
        public prints Prints = new prints();
        /// <summary>
        /// Further Customer entries, added into the All_ totals, the selection helpers and IsZero.
        /// Only one level is visited; their own OtherCounters are not.
        /// </summary>
        public List<Customer> OtherCounters = new List<Customer>();

        /// <summary>
        /// ctor
        /// </summary>
        public Customer()
        {
            Reset();
        }

        /// <summary>
        /// Alle Zähler und Undo-Schritte zurücksetzen
        /// </summary>
        public void Reset()
        {
            Copies.Reset();
            Prints.Reset();
            Scans = 0;
            Faxes = 0;
            ToPay = 0M;
            // UndoSteps can still be null when called from a constructor; an existing history is
            // emptied, but the object is kept.
            if (UndoSteps != null) UndoSteps.Clear();
            OtherCounters.Clear();
        }

        /// <summary>
        /// ctor für Deserialisierung
        /// </summary>
        public Customer(SerializationInfo info, StreamingContext ctxt)
        {
            // Only the copy and print counters plus scans and faxes are restored; Name, InfoText,
            // CopierNo, ToPay, undo steps and further counters keep their Reset or default values.
            Reset();
            Copies.A4_sw = (uint)info.GetValue("Copies.A4_sw", typeof(uint));
            Copies.A3_sw = (uint)info.GetValue("Copies.A3_sw", typeof(uint));
            Copies.A4_1C = (uint)info.GetValue("Copies.A4_1C", typeof(uint));
            Copies.A3_1C = (uint)info.GetValue("Copies.A3_1C", typeof(uint));
            Copies.A4_Color = (uint)info.GetValue("Copies.A4_Color", typeof(uint));
            Copies.A3_Color = (uint)info.GetValue("Copies.A3_Color", typeof(uint));
            Prints.A4_sw = (uint)info.GetValue("Prints.A4_sw", typeof(uint));
            Prints.A3_sw = (uint)info.GetValue("Prints.A3_sw", typeof(uint));
            Prints.A4_Color = (uint)info.GetValue("Prints.A4_Color", typeof(uint));
            Prints.A3_Color = (uint)info.GetValue("Prints.A3_Color", typeof(uint));
            Scans = (uint)info.GetValue("Scans", typeof(uint));
            Faxes = (uint)info.GetValue("Faxes", typeof(uint));
        }

        /// <summary>
        /// Writes the same entry names the deserialising constructor reads, so a name changed in
        /// one place must change in the other.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext ctxt)
        {
            info.AddValue("Copies.A4_sw", Copies.A4_sw);
            info.AddValue("Copies.A3_sw", Copies.A3_sw);
            info.AddValue("Copies.A4_1C", Copies.A4_1C);
            info.AddValue("Copies.A3_1C", Copies.A3_1C);
            info.AddValue("Copies.A4_Color", Copies.A4_Color);
            info.AddValue("Copies.A3_Color", Copies.A3_Color);
            info.AddValue("Prints.A4_sw", Prints.A4_sw);
            info.AddValue("Prints.A3_sw", Prints.A3_sw);
            info.AddValue("Prints.A4_Color", Prints.A4_Color);
            info.AddValue("Prints.A3_Color", Prints.A3_Color);
            info.AddValue("Scans", Scans);
            info.AddValue("Faxes", Faxes);
        }

        /// <summary>
        /// Summe aller Seiten inkl. weiterer Zähler
        /// </summary>
        public uint TotalPages
        {
            // Includes the further counters through All_Counters.
            get { return All_Counters.TotalPages; }
        }

        /// <summary>
        /// Eigene Zählerstände
        /// </summary>
        public Counters Counters
        {
            // A fresh snapshot: changes to the returned object do not reach this customer.
            get { return new Counters() { Copies = Copies.Clone(), Prints = Prints.Clone(), Scans = Scans, Faxes = Faxes }; }
        }

        /// <summary>
        /// Eigene Zählerstände plus die der weiteren Zähler
        /// </summary>
        public Counters All_Counters
        {
            get
            {
                // Starts from the own counters and adds each further customer's own values.
                Counters result = this.Counters.Clone();
                foreach (Customer other in OtherCounters)
                {
                    result.Copies += other.Copies;
                    result.Prints += other.Prints;
                    result.Scans += other.Scans;
                    result.Faxes += other.Faxes;
                }
                return result;
            }
        }

        /// <summary>
        /// Zu zahlender Betrag inkl. weiterer Zähler
        /// </summary>
        public decimal All_ToPay
        {
            get
            {
                decimal sum = ToPay;
                // Own amount plus each further customer's ToPay, one level deep.
                foreach (Customer other in OtherCounters) sum += other.ToPay;
                return sum;
            }
        }

        public Customer Clone()
        {
            // Copies name, info text, amount and counters; CopierNo, undo history and further
            // counters are not carried over.
            return new Customer() { Copies = Copies.Clone(), Prints = Prints.Clone(), Scans = Scans, Faxes = Faxes, Name = Name, ToPay = ToPay, InfoText = InfoText };
        }

        public void Add(Counters counter)
        {
            // The + operators build new copies and prints objects, so Copies and Prints are
            // replaced rather than changed in place.
            Copies += counter.Copies;
            Prints += counter.Prints;
            Scans += counter.Scans;
            Faxes += counter.Faxes;
        }

        public void Add(Counters counter, uint no_undosteps, ushort CopierNo)
        {
            // With a limit of 0, the increment is added but not recorded. Otherwise the oldest
            // steps are removed from the front until at most no_undosteps remain, so a limit of
            // 100 with 101 steps removes index 0.
            if (no_undosteps > 0)
            {
                if (UndoSteps == null) UndoSteps = new CountersUndoStepCollection();
                UndoSteps.Add(counter, CopierNo);
                while (no_undosteps < UndoSteps.Count) UndoSteps.RemoveAt(0);
            }
            // Remembers the copier of the latest increment.
            this.CopierNo = CopierNo;
            Add(counter);
        }

        public void Add(CountersUndoStepCollection undo_steps, uint no_undosteps)
        {
            // Replays each step: the same step object is stored in this history when the limit is
            // above 0, and its counters are added either way.
            if (no_undosteps > 0 && UndoSteps == null) UndoSteps = new CountersUndoStepCollection();
            // One Counters is reused for every step. Add copies its values through the +
            // operators, so overwriting it for the next step leaves earlier totals unchanged.
            Counters counter = new Counters();
            foreach (CountersUndoStep step in undo_steps)
            {
                if (no_undosteps > 0) UndoSteps.Add(step);
                counter.Copies.Set(step.Counters.Copies);
                counter.Prints.Set(step.Counters.Prints);
                counter.Scans = step.Counters.Scans;
                counter.Faxes = step.Counters.Faxes;
                Add(counter);
            }
            while (UndoSteps != null && no_undosteps < UndoSteps.Count) UndoSteps.RemoveAt(0);
        }

        public void DeSelectAll()
        {
            SelectAll(false);
        }

        public void SelectAll()
        {
            SelectAll(true);
        }

        /// <summary>
        /// Applies the state to the own steps and to those of each further customer; customers
        /// without a history are skipped.
        /// </summary>
        public void SelectAll(bool newState)
        {
            if (UndoSteps != null)
                foreach (CountersUndoStep step in UndoSteps) step.Selected = newState;
            foreach (Customer other in OtherCounters)
                if (other.UndoSteps != null)
                    foreach (CountersUndoStep step in other.UndoSteps) step.Selected = newState;
        }

        /// <summary>
        /// Sind alle Undo-Schritte ausgewählt
        /// </summary>
        public bool AreAllSelected
        {
            get
            {
                // Starts true, so a customer without any undo steps counts as fully selected.
                bool result = true;
                if (UndoSteps != null)
                    foreach (CountersUndoStep step in UndoSteps) result &= step.Selected;
                foreach (Customer other in OtherCounters)
                    if (other.UndoSteps != null)
                        foreach (CountersUndoStep step in other.UndoSteps) result &= step.Selected;
                return result;
            }
        }

        /// <summary>
        /// Ist kein Undo-Schritt ausgewählt
        /// </summary>
        public bool IsNothingSelected
        {
            get
            {
                // Also true with no steps, so AreAllSelected and IsNothingSelected can both be
                // true at once.
                bool result = true;
                if (UndoSteps != null)
                    foreach (CountersUndoStep step in UndoSteps) result &= !step.Selected;
                foreach (Customer other in OtherCounters)
                    if (other.UndoSteps != null)
                        foreach (CountersUndoStep step in other.UndoSteps) result &= !step.Selected;
                return result;
            }
        }

        /// <summary>
        /// Entfernt alle ausgewählten Undo-Schritte und zieht deren Zähler ab
        /// </summary>
        public void RemoveSelectedUndoSteps()
        {
            if (UndoSteps != null)
            {
                // Subtracts the counters of selected steps before RemoveAllSelected discards them;
                // in the other order, the amounts to subtract would be gone.
                foreach (CountersUndoStep step in UndoSteps)
                {
                    if (step.Selected)
                    {
                        Copies -= step.Counters.Copies;
                        Prints -= step.Counters.Prints;
                        Scans -= step.Counters.Scans;
                        Faxes -= step.Counters.Faxes;
                    }
                }
                UndoSteps.RemoveAllSelected();
            }
            // Does the same for each further customer, on that customer's own counters.
            foreach (Customer other in OtherCounters)
            {
                if (other.UndoSteps != null)
                {
                    foreach (CountersUndoStep step in other.UndoSteps)
                    {
                        if (step.Selected)
                        {
                            other.Copies -= step.Counters.Copies;
                            other.Prints -= step.Counters.Prints;
                            other.Scans -= step.Counters.Scans;
                            other.Faxes -= step.Counters.Faxes;
                        }
                    }
                    other.UndoSteps.RemoveAllSelected();
                }
            }
        }

        /// <summary>
        /// Sind alle Zähler 0 (inkl. weiterer Zähler)
        /// </summary>
        public bool IsZero
        {
            get
            {
                bool result = true;
                // Checks only the own fields of each further customer, one level deep.
                foreach (Customer other in OtherCounters)
                    result &= other.Copies.IsZero && other.Prints.IsZero && other.Scans == 0 && other.Faxes == 0;
                return result && Copies.IsZero && Prints.IsZero && Scans == 0 && Faxes == 0;
            }
        }
    }

    /// <summary>
    /// Kopienzähler eines Kopierers
    /// </summary>
    public class copies
    {
        /// <summary>
        /// Page counters split by A4 and A3, and by black-and-white, single-colour and full-colour.
        /// </summary>
        public uint A4_sw;
        public uint A3_sw;
        public uint A4_1C;
        public uint A3_1C;
        public uint A4_Color;
        public uint A3_Color;

        public void Reset()
        {
            // Takes every value from a newly created CopyCounters.
            Set(new CopyCounters());
        }

        public void Set(CopyCounters cnt)
        {
            A4_sw = cnt.A4_sw;
            A3_sw = cnt.A3_sw;
            A4_1C = cnt.A4_1C;
            A3_1C = cnt.A3_1C;
            A4_Color = cnt.A4_Color;
            A3_Color = cnt.A3_Color;
        }

        public copies Clone()
        {
            // All fields are uint, so a memberwise copy is fully independent.
            return MemberwiseClone() as copies;
        }

        /// <summary>
        /// Returns the current values as a new CopyCounters.
        /// </summary>
        public CopyCounters CopyCounters
        {
            get { return new CopyCounters() { A4_sw = A4_sw, A3_sw = A3_sw, A4_1C = A4_1C, A3_1C = A3_1C, A4_Color = A4_Color, A3_Color = A3_Color }; }
        }

        public uint TotalPages
        {
            get { return A4_sw + A3_sw + A4_1C + A3_1C + A4_Color + A3_Color; }
        }

        public bool IsZero
        {
            get { return A4_sw == 0 && A3_sw == 0 && A4_1C == 0 && A3_1C == 0 && A4_Color == 0 && A3_Color == 0; }
        }

        /// <summary>
        /// Field-wise sum into a new object, leaving both operands unchanged; Customer.Add and
        /// All_Counters rely on this.
        /// </summary>
        public static copies operator +(copies cnt1, copies cnt2)
        {
            return new copies() { A4_sw = cnt1.A4_sw + cnt2.A4_sw, A3_sw = cnt1.A3_sw + cnt2.A3_sw, A4_1C = cnt1.A4_1C + cnt2.A4_1C,
                A3_1C = cnt1.A3_1C + cnt2.A3_1C, A4_Color = cnt1.A4_Color + cnt2.A4_Color, A3_Color = cnt1.A3_Color + cnt2.A3_Color };
        }

        /// <summary>
        /// Field-wise difference with a CopyCounters, the type undo steps carry, into a new object.
        /// </summary>
        public static copies operator -(copies cnt1, CopyCounters cnt2)
        {
            return new copies() { A4_sw = cnt1.A4_sw - cnt2.A4_sw, A3_sw = cnt1.A3_sw - cnt2.A3_sw, A4_1C = cnt1.A4_1C - cnt2.A4_1C,
                A3_1C = cnt1.A3_1C - cnt2.A3_1C, A4_Color = cnt1.A4_Color - cnt2.A4_Color, A3_Color = cnt1.A3_Color - cnt2.A3_Color };
        }
    }

    /// <summary>
    /// Druckzähler eines Kopierers
    /// </summary>
    public class prints
    {
        /// <summary>
        /// Print counters have no single-colour split, only black-and-white and colour for A4 and
        /// A3.
        /// </summary>
        public uint A4_sw;
        public uint A3_sw;
        public uint A4_Color;
        public uint A3_Color;

        public void Reset()
        {
            // Takes every value from a newly created PrintCounters.
            Set(new PrintCounters());
        }

        public void Set(PrintCounters cnt)
        {
            A4_sw = cnt.A4_sw;
            A3_sw = cnt.A3_sw;
            A4_Color = cnt.A4_Color;
            A3_Color = cnt.A3_Color;
        }

        public prints Clone()
        {
            // All fields are uint, so the copy is fully independent.
            return MemberwiseClone() as prints;
        }

        public PrintCounters PrintCounters
        {
            get { return new PrintCounters() { A4_sw = A4_sw, A3_sw = A3_sw, A4_Color = A4_Color, A3_Color = A3_Color }; }
        }

        public uint TotalPages
        {
            get { return A4_sw + A3_sw + A4_Color + A3_Color; }
        }

        public bool IsZero
        {
            get { return A4_sw == 0 && A3_sw == 0 && A4_Color == 0 && A3_Color == 0; }
        }

        /// <summary>
        /// Field-wise sum into a new prints object.
        /// </summary>
        public static prints operator +(prints cnt1, prints cnt2)
        {
            return new prints() { A4_sw = cnt1.A4_sw + cnt2.A4_sw, A3_sw = cnt1.A3_sw + cnt2.A3_sw,
                A4_Color = cnt1.A4_Color + cnt2.A4_Color, A3_Color = cnt1.A3_Color + cnt2.A3_Color };
        }

        /// <summary>
        /// Field-wise difference with a PrintCounters into a new object; used when undo steps are
        /// removed.
        /// </summary>
        public static prints operator -(prints cnt1, PrintCounters cnt2)
        {
            return new prints() { A4_sw = cnt1.A4_sw - cnt2.A4_sw, A3_sw = cnt1.A3_sw - cnt2.A3_sw,
                A4_Color = cnt1.A4_Color - cnt2.A4_Color, A3_Color = cnt1.A3_Color - cnt2.A3_Color };
        }
    }
}
