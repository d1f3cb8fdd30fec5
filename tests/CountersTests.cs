/*
 * Exercises Counters arithmetic and Customer's undo steps, which keep the counters of each Add so
 * they can later be selected and subtracted. Cnt builds a Counters with four fields set. The tests
 * add such values, move them between customers and remove selected steps, then check that the
 * totals follow.
 */
using System.Linq;
using RENSALIN;
using Xunit;

namespace Tests
{
    public class CountersTests
    {
        static Counters Cnt(uint a4sw, uint a3col, uint prtA4, uint scans)
        {
            Counters c = new Counters();
            c.Copies.A4_sw = a4sw;
            c.Copies.A3_Color = a3col;
            c.Prints.A4_sw = prtA4;
            c.Scans = scans;
            return c;
        }

        [Fact]
        public void Counters_AddAndTotals()
        {
            Counters sum = Cnt(2, 1, 3, 4) + Cnt(1, 0, 1, 0);
            Assert.Equal(3u, sum.Copies.A4_sw);
            Assert.Equal(4u, sum.Prints.A4_sw);
            // TotalPages counts copies, prints and scans: 4 + 4 + 4 = 12. CopiesPrintA4bw adds
            // copies and prints: 3 + 4 = 7.
            Assert.Equal(12u, sum.TotalPages);
            Assert.Equal(7u, sum.CopiesPrintA4bw);
            Assert.Equal(1u, sum.CopiesPrintA3cl);
            Assert.False(sum.IsZero);
            sum.Reset();
            Assert.True(sum.IsZero);
        }

        [Fact]
        public void Counters_CloneAndSumDoNotShareCounterObjects()
        {
            Counters a = Cnt(1, 0, 0, 0);
            Counters b = a.Clone();
            Counters sum = a + b;
            b.Copies.A4_sw = 9;
            sum.Copies.A4_sw = 5;
            // Neither Clone nor + shares the inner Copies object with a, so changing b or sum
            // leaves a at 1.
            Assert.Equal(1u, a.Copies.A4_sw);
        }

        [Fact]
        public void Customer_KeepsUndoStepsToTheLimitAndRemovesSelectedOnes()
        {
            Customer cst = new Customer();
            cst.Add(Cnt(1, 0, 0, 0), 2, 3);
            cst.Add(Cnt(2, 0, 1, 0), 2, 3);
            cst.Add(Cnt(4, 1, 0, 1), 2, 3);

            // With a limit of 2, only the last two steps stay, yet all three adds count in the
            // totals: 1 + 2 + 4 = 7.
            Assert.Equal(2, cst.UndoSteps.Count);
            Assert.Equal(7u, cst.Copies.A4_sw);
            Assert.Equal(3, cst.CopierNo);
            Assert.Equal(3, cst.UndoSteps.Cast<CountersUndoStep>().ElementAt(0).CopierNo);

            cst.UndoSteps.Cast<CountersUndoStep>().ElementAt(1).Selected = true;
            Assert.False(cst.IsNothingSelected);
            Assert.False(cst.AreAllSelected);
            // Element 1 is the newest step (4,1,0,1). Removing it subtracts its values, giving 7 -
            // 4 = 3 copies and putting A3 colour and scans back to 0. The kept step's one print
            // stays.
            cst.RemoveSelectedUndoSteps();

            Assert.Equal(1, cst.UndoSteps.Count);
            Assert.Equal(3u, cst.Copies.A4_sw);
            Assert.Equal(0u, cst.Copies.A3_Color);
            Assert.Equal(0u, cst.Scans);
            Assert.Equal(1u, cst.Prints.A4_sw);
        }

        [Fact]
        public void Customer_OtherCountersCountInTotalsAndSelection()
        {
            Customer cst = new Customer() { ToPay = 1.5M };
            cst.Add(Cnt(1, 0, 0, 0));
            Customer other = new Customer() { ToPay = 2M };
            other.Add(Cnt(0, 2, 0, 0), 5, 2);
            cst.OtherCounters.Add(other);

            // Totals include OtherCounters: 1 own page plus 2 from other gives 3, and ToPay 1.5 +
            // 2 = 3.5.
            Assert.Equal(3u, cst.TotalPages);
            Assert.Equal(2u, cst.All_Counters.Copies.A3_Color);
            Assert.Equal(3.5M, cst.All_ToPay);
            Assert.False(cst.IsZero);

            // SelectAll reaches other's steps too; removing them empties other and leaves only the
            // single page added to cst itself.
            cst.SelectAll();
            Assert.True(cst.AreAllSelected);
            cst.RemoveSelectedUndoSteps();
            Assert.Empty(other.UndoSteps);
            Assert.Equal(0u, other.Copies.A3_Color);
            Assert.Equal(1u, cst.All_Counters.TotalPages);

            cst.Reset();
            // Reset also clears OtherCounters.
            Assert.Empty(cst.OtherCounters);
            Assert.True(cst.IsZero);
        }

        [Fact]
        public void Customer_TakesOverStepsOfAnotherCustomer()
        {
            Customer from = new Customer();
            from.Add(Cnt(1, 0, 2, 0), 10, 1);
            from.Add(Cnt(3, 0, 0, 5), 10, 1);
            from.UndoSteps.Cast<CountersUndoStep>().ElementAt(0).Selected = true;
            from.UndoSteps.Cast<CountersUndoStep>().ElementAt(1).Selected = true;

            CountersUndoStepCollection selected = from.UndoSteps.GetAllSelected();
            // GetAllSelected hands back steps with Selected cleared, so the taken-over steps
            // arrive unselected.
            Assert.False(selected.Cast<CountersUndoStep>().ElementAt(0).Selected);

            Customer to = new Customer();
            // Both steps merge into one step for copier 1: 1 + 3 copies, 2 prints and 5 scans.
            to.Add(selected, 1);
            Assert.Equal(4u, to.Copies.A4_sw);
            Assert.Equal(2u, to.Prints.A4_sw);
            Assert.Equal(5u, to.Scans);
            Assert.Equal(1, to.UndoSteps.Count);
        }
    }
}
