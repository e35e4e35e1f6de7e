/*
 * Declares field-only containers for print progress, preview state, printer and paper lists, and
 * print results, and none of them holds logic.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;

namespace PdfPrint
{
	// ---------------------------------------------------------------------
	// Data holders
	// ---------------------------------------------------------------------

	class PrintProgress
	{
		public string File;
		public int Page, Pages, Copy, Copies;
	}

	class PreviewInfo
	{
		public Bitmap Image;
		public int Pages, Page;
		public double W, H;
		public string Error;
	}

	class PrinterList
	{
		public List<string> Names = new List<string>();
		/// <summary>
		/// Starts empty rather than null, so it can be read before a default is set.
		/// </summary>
		public string Default = "";
	}

	class PaperList
	{
		public List<PaperSize> List = new List<PaperSize>();
		public PaperSize Default;
	}

	class PrintResult
	{
		public bool Ok, Canceled;
		public int Pages, Jobs, Sheets;
		/// <summary>
		/// Error starts null, while Paper and Log start empty.
		/// </summary>
		public string Error, Paper = "", Log = "";
	}
}
