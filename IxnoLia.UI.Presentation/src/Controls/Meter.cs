using System.Windows.Controls;

namespace IxnoLia.UI.Presentation.Controls
{
    /// <summary>
    /// A bar that shows how much of a piece of work is done, in percent.
    /// </summary>
    public class Meter : ProgressBar
    {
        public Meter()
        {
            Minimum = 0;
            Maximum = 100;
            Height = 12;
        }

        public int Percent
        {
            get { return (int)Value; }
            set { Value = value; }
        }
    }
}
