/*
 * Progress bar whose Value setter briefly raises Maximum by one, sets value + 1, then steps back
 * to the requested value.
 */
using System.Windows.Forms;

namespace RENSALIN
{
    public class MyProgressBar : ProgressBar
    {
        new public int Value
        {
            get
            {
                return base.Value;
            }
            set
            {
                this.Maximum++;
                base.Value = value + 1;
                base.Value--;
                this.Maximum--;
            }
        }
    }
}
