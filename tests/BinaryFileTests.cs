using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using mcDataObject;
using Xunit;

public class BinaryFileTests
{
	static readonly string sqlPath = "Server=127.0.0.1," + SqlServer.Start(0, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/mcbinaryfile.sql"));

	static string Store(mcbinaryfile binaryfile, byte[] data, string idkey)
	{
		string filename = Path.GetTempFileName();
		File.WriteAllBytes(filename, data);
		return binaryfile.AddFile(filename, Guid.NewGuid().ToString(), idkey);
	}

	static void AssertStored(mcbinaryfile binaryfile, string idkey, byte[] data)
	{
		binaryfile.cSaveAs = Path.GetTempFileName();
		Assert.True(binaryfile.ViewFile(idkey), binaryfile.cErrorMsg);
		Assert.Equal(data, File.ReadAllBytes(binaryfile.cSaveAs));
	}

	[Fact]
	public void StoresANewFile()
	{
		mcbinaryfile binaryfile = new mcbinaryfile { cSQLPath = sqlPath };
		byte[] data = Enumerable.Range(0, 10000).Select(i => (byte)(i * 7)).ToArray();
		string idkey = Store(binaryfile, data, "");
		Guid.Parse(idkey);
		AssertStored(binaryfile, idkey, data);
	}

	[Fact]
	public void ReplacesAStoredFile()
	{
		mcbinaryfile binaryfile = new mcbinaryfile { cSQLPath = sqlPath };
		string idkey = Store(binaryfile, new byte[] { 1, 2 }, "");
		Assert.Equal(idkey, Store(binaryfile, new byte[] { 3, 4, 5 }, idkey));
		AssertStored(binaryfile, idkey, new byte[] { 3, 4, 5 });
	}

	[Fact]
	public void LogsAnEvent()
	{
		string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
		Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + dir);
		new mcbinaryfile().AddLog("logged " + dir, EventLogEntryType.Warning);
		Assert.Contains(Directory.GetFiles(dir, "*", SearchOption.AllDirectories), f => File.ReadAllText(f).Contains("logged " + dir));
	}

	[Fact]
	public void ReportsFailures()
	{
		mcbinaryfile binaryfile = new mcbinaryfile();
		Assert.Equal("", binaryfile.AddFile("", "", ""));
		Assert.StartsWith("No SQL path has been set.", binaryfile.cErrorMsg);
		binaryfile = new mcbinaryfile();
		Assert.False(binaryfile.ViewFile(""));
		Assert.StartsWith("No SQL path has been set.", binaryfile.cErrorMsg);
		binaryfile.cSQLPath = sqlPath;
		Assert.False(binaryfile.ViewFile(""));
		Assert.StartsWith("No filepath has been set.", binaryfile.cErrorMsg);
		Assert.Equal("", binaryfile.AddFile(Path.GetTempPath() + Guid.NewGuid(), Guid.NewGuid().ToString(), ""));
		Assert.StartsWith("Unable to read file", binaryfile.cErrorMsg);
		binaryfile.cSaveAs = Path.GetTempFileName();
		Assert.False(binaryfile.ViewFile(Guid.NewGuid().ToString()));
		Assert.StartsWith("Unable to execute SQL request", binaryfile.cErrorMsg);
		binaryfile.cSQLPath = "Server=127.0.0.1,1;Connect Timeout=1";
		Assert.Equal("", Store(binaryfile, new byte[] { 1 }, ""));
		Assert.StartsWith("Unable to execute SQL request", binaryfile.cErrorMsg);
	}
}
