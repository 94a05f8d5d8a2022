// Usage: Example.exe CONNECTIONSTRING FILE SAVEAS [IDKEY]
// Stores FILE (over row IDKEY when given), prints its idkey, then writes the stored bytes to SAVEAS.
using System;

class Example
{
	static int Main(string[] args)
	{
		mcDataObject.mcbinaryfile binaryfile = new mcDataObject.mcbinaryfile();
		binaryfile.cSQLPath = args[0];
		string idkey = binaryfile.AddFile(args[1], Guid.NewGuid().ToString(), args.Length > 3 ? args[3] : "");
		if (idkey.Length > 0)
		{
			Console.WriteLine(idkey);
			binaryfile.cSaveAs = args[2];
			if (binaryfile.ViewFile(idkey))
				return 0;
		}
		Console.WriteLine(binaryfile.cErrorMsg);
		return 1;
	}
}
