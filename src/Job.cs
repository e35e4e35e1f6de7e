/*
 * Tracks one queued PDF: its path, run state, list row, a page count that starts at -1, and a
 * status note.
 */
using System.Windows.Forms;

namespace PdfPrint {
    enum JobState { Wait, Running, Done, Failed, Stopped }

    class Job { public string Path; public JobState State; public ListViewItem Item; public int Pages = -1; public string Note = ""; }
}
