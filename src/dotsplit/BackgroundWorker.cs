/*
 * Holds the data that goes into and comes out of a background split. The parameters carry the
 * input file, target folder and part size in, and the result carries the source, folder, created
 * part paths and command file back out.
 */
using System.Collections.Generic;
using System.IO;

namespace dotsplit
{
	//
	// This class will be communicated between background worker and progress changed. 
	//
	class BackgroundWorkerResult
	{
		public string SourceFile{get; private set;}
		public string DestinationDirectory{get; private set;}
		public List<string> CreatedParts{ get; private set; }
		public string CmdFile{ get; private set; }

		public BackgroundWorkerResult (string SourceFile, string DestinationDirectory, List<string> CreatedParts, string CmdFile)
		{
			this.SourceFile = SourceFile;
			// The list is kept as the same reference the caller passed, not copied, so later
			// changes to it show here too.
			this.CreatedParts = CreatedParts;
			this.DestinationDirectory = DestinationDirectory;
			this.CmdFile = CmdFile;
		}
	}



	// 
	// This class will holds the parameters for starting background worker. 
	// 
	class BackgroundWorkerParameters
	{
		public FileInfo SourceFileInfo {get; set;}
		public string DestinationDirectory {get; set;}
		public long PartSize {get; set;}
	}
}
