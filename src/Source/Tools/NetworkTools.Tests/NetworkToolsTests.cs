using System;
using System.IO;
using System.Reflection;
using NetworkTools;
using SMURFGui;
using Xunit;

namespace NetworkTools.Tests
{
  public class NetworkToolsTests
  {
    private string _folder;

    public NetworkToolsTests()
    {
      _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(_folder);
    }

    // Runs the program as a user does and returns the lines of the <name>New.csv it writes.
    private string[] Run(params string[] args)
    {
      typeof(Network).Assembly.EntryPoint.Invoke(null, new object[] { args });
      return File.ReadAllLines(Path.Combine(_folder, Path.GetFileNameWithoutExtension(args[1]) + "New.csv"));
    }

    [Fact]
    public void CleanNetworkReadsDbf()
    {
      string path = Path.Combine(_folder, "network.dbf");
      IODbfFile dbf = new IODbfFile();
      dbf.OpenDbfFile(path, true);
      dbf.AddNFieldDesc("COMID", 10, 0);
      dbf.AddNFieldDesc("FROM_NODE", 10, 0);
      dbf.AddNFieldDesc("TO_NODE", 10, 0);
      dbf.WriteHeader();
      int[,] reaches = { { 0, 1 }, { 1, 2 }, { 1, 3 } };
      for (int i = 0; i < reaches.GetLength(0); i++)
      {
        dbf.SetFieldData(0, 100 + i);
        dbf.SetFieldData(1, reaches[i, 0]);
        dbf.SetFieldData(2, reaches[i, 1]);
        dbf.WriteCurrentRecord();
      }
      dbf.WriteHeader();
      dbf.CloseDbfFile();

      Assert.Equal(new string[] { "COMID,FROM_NODE,TO_NODE", "100,0,1", "101,1,2", "102,1,3" },
        Run("-cleanNetwork", path, "FROM_NODE", "TO_NODE"));
    }
  }
}
