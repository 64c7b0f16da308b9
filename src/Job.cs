/*
 * Holds one queued PDF with its list view row, its state and its page count.
 */
using System.Windows.Forms;

namespace PdfToJpg
{
    enum JobState
    {
        Wait,
        Running,
        Done,
        Failed,
        Stopped,
    }

    class Job
    {
        public string Path;
        /// <summary>
        /// Starts as Wait, the first enum value.
        /// </summary>
        public JobState State;
        public int Pages = -1;       // -1 = 아직 모름
        public ListViewItem Item;
        public string Note = "";     // 참고 문구
    }
}
