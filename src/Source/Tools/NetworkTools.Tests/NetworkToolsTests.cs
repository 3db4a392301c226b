/*
 * End-to-end tests that run the NetworkTools program's entry point with command-line arguments, as
 * a user would. Each test writes a small CSV or DBF reach table into a temporary folder and
 * compares the <name>New.csv the program produces. For cleaning, a helper reduces the output to a
 * "from-to" list, so the braid, cycle and root cases read as short strings. Errors arrive wrapped
 * in TargetInvocationException because the entry point is invoked by reflection.
 */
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

    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own random folder and the
    /// fixed names network.csv and tree.csv never clash.
    /// </summary>
    public NetworkToolsTests()
    {
      _folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
      Directory.CreateDirectory(_folder);
    }

    // Runs the program as a user does and returns the lines of the <name>New.csv it writes.
    private string[] Run(params string[] args)
    {
      typeof(Network).Assembly.EntryPoint.Invoke(null, new object[] { args });
      // The output is read from _folder under the input's base name, so args[1] must be the input
      // path and the input must sit in _folder.
      return File.ReadAllLines(Path.Combine(_folder, Path.GetFileNameWithoutExtension(args[1]) + "New.csv"));
    }

    // Writes a COMID,FROM_NODE,TO_NODE,LENGTH table with one reach "from-to" a row.
    private string WriteNetwork(string reaches)
    {
      string path = Path.Combine(_folder, "network.csv");
      StreamWriter sw = new StreamWriter(path);
      sw.WriteLine("COMID,FROM_NODE,TO_NODE,LENGTH");
      string[] pairs = reaches.Split(' ');
      for (int i = 0; i < pairs.Length; i++)
      {
        string[] nodes = pairs[i].Split('-');
        // For example, "2-3" as the third pair becomes the row "3,2,3,1".
        sw.WriteLine((i + 1) + "," + nodes[0] + "," + nodes[1] + ",1");
      }
      sw.Close();
      return path;
    }

    private string Clean(string reaches)
    {
      string[] lines = Run("-cleanNetwork", WriteNetwork(reaches), "FROM_NODE", "TO_NODE");
      string written = "";
      // Starts at 1 to skip the header; row[1] and row[2] are FROM_NODE and TO_NODE, so rows
      // "1,0,1,1" and "2,1,2,1" become "0-1 1-2".
      for (int i = 1; i < lines.Length; i++)
      {
        string[] row = lines[i].Split(',');
        written += (i > 1 ? " " : "") + row[1] + "-" + row[2];
      }
      return written;
    }

    [Fact]
    public void CleanNetworkKeepsOneChannelOfEachBraid()
    {
      // The braids 2-3-5/2-4-5 and 6-7-9/6-8-9 each lose the channel through 3 and 7, and the kept
      // reaches stay in input order.
      Assert.Equal("0-1 1-2 2-4 4-5 5-6 6-8 8-9 9-10",
        Clean("0-1 1-2 2-3 2-4 3-5 4-5 5-6 6-7 6-8 7-9 8-9 9-10"));
    }

    [Fact]
    public void CleanNetworkRemovesCycleBehindAJoin()
    {
      // The loops through 1-3-2 and 4-5-6-4 lose the reaches 3-2 and 6-4.
      Assert.Equal("0-1 1-2 1-3 3-4 4-5 5-6", Clean("0-1 1-2 1-3 3-2 3-4 4-5 5-6 6-4"));
    }

    [Fact]
    public void CleanNetworkRefusesTwoRoots()
    {
      TargetInvocationException e = Assert.Throws<TargetInvocationException>(() => Clean("0-1 1-2 7-8"));
      Assert.Equal("Graph does not have a single root", e.InnerException.Message);
    }

    private string WriteTree()
    {
      string path = Path.Combine(_folder, "tree.csv");
      File.WriteAllLines(path, new string[] { "COMID,FROM_NODE,TO_NODE,LENGTH", "10,0,1,5.5", "11,1,2,3.0", "12,1,3,4.0", "13,3,4,2.0" });
      return path;
    }

    [Fact]
    public void SplitNetworkSplitsLongReachesIntoChains()
    {
      // Reaches 11 to 13, of length L, each become L unit pieces. The original COMID keeps the
      // piece ending at its TO_NODE. New nodes count up from 5, one past the highest node, and new
      // COMIDs count up from 1000000000, all carrying OLD_COMID. Reach 10 keeps its length of 5.5.
      Assert.Equal(new string[] { "COMID,FROM_NODE,TO_NODE,LENGTH,OLD_COMID",
        "10,0,1,5.5,10", "11,5,2,1,11", "12,7,3,1,12", "13,10,4,1,13",
        "1000000000,6,5,1,11", "1000000001,1,6,1,11",
        "1000000002,8,7,1,12", "1000000003,9,8,1,12", "1000000004,1,9,1,12",
        "1000000005,3,10,1,13" },
        Run("-splitNetwork", WriteTree(), "1", "LENGTH", "COMID", "FROM_NODE", "TO_NODE", "OLD_COMID"));
    }

    [Fact]
    public void SplitNetworkRefusesUnknownColumn()
    {
      TargetInvocationException e = Assert.Throws<TargetInvocationException>(
        () => Run("-splitNetwork", WriteTree(), "1", "LEN", "COMID", "FROM_NODE", "TO_NODE", "OLD_COMID"));
      Assert.Equal("Column not found", e.InnerException.Message);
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
      dbf.AddNFieldDesc("LENGTH", 4, 2);
      dbf.WriteHeader();
      int[,] reaches = { { 0, 1 }, { 1, 2 }, { 1, 3 } };
      for (int i = 0; i < reaches.GetLength(0); i++)
      {
        dbf.SetFieldData(0, 100 + i);
        dbf.SetFieldData(1, reaches[i, 0]);
        dbf.SetFieldData(2, reaches[i, 1]);
        // "12.50" is wider than the field: it is cut to the field's length, and the next records stay in place.
        dbf.SetFieldData(3, i == 0 ? 12.5 : 1.5);
        dbf.WriteCurrentRecord();
      }
      dbf.WriteHeader();
      dbf.CloseDbfFile();

      Assert.Equal(new string[] { "COMID,FROM_NODE,TO_NODE,LENGTH", "100,0,1,12.5", "101,1,2,1.50", "102,1,3,1.50" },
        Run("-cleanNetwork", path, "FROM_NODE", "TO_NODE"));
    }
  }
}
