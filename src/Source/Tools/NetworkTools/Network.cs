/*
 * Holds a reach table as rows of strings under column names and derives a directed graph of
 * integer node ids from two of its columns. The forward map goes from a node to its downstream
 * nodes and the reverse map to its upstream nodes. Load fills the table from a .dbf or .csv file,
 * and GetReaches then builds the maps and records the column positions the filtered writer needs.
 * Edge removals change only the maps, and WriteNetworkAsCSV filters the unchanged rows against
 * them. SplitLongReaches instead rewrites and extends the rows themselves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SMURFGui;

namespace NetworkTools
{
  public class Network
  {
    private List<string> _variables;
    private List<List<string>> _reaches;
    /// <summary>
    /// Maps each from node to its to nodes; duplicate rows give duplicate entries.
    /// </summary>
    private Dictionary<int, List<int>> _network;
    /// <summary>
    /// Maps each node to its from nodes, with a key for every from node even if it has no upstream
    /// edges.
    /// </summary>
    private Dictionary<int, List<int>> _reverseNetwork;

    public Network()
    {
      _variables = new List<string>();
      _reaches = new List<List<string>>();
      _network = new Dictionary<int, List<int>>();
      _reverseNetwork = new Dictionary<int, List<int>>();
    }

    /// <summary>
    /// Loads the network for the desired location
    /// </summary>
    /// <param name="networkFile">Network location</param>
    public void Load(string networkFile)
    {
      // Files with any other extension leave the table unchanged.
      if (Path.GetExtension(networkFile) == ".dbf")
      {
        IODbfFile dbf = new IODbfFile();
        try
        {
          dbf.OpenDbfFile(networkFile, false);
          dbf.ReadHeader();
          _variables.Clear();

          for (int i = 0; i < dbf.GetDescriptorCount(); i++)
          {
            _variables.Add(dbf.GetDescriptor(i).GetName());
          }

          int j = 0;
          // ReadRecord returns false once j reaches the record count, which ends the loop.
          while (dbf.ReadRecord(j++)) 
          {
            List<String> reach = new List<string>();
            for (int i = 0; i < dbf.GetColumns(); i++)
            {
              reach.Add(dbf.GetColumn(i));
            }
            _reaches.Add(reach);
          }
          dbf.CloseDbfFile();
        }
        catch (Exception)
        {
          // The failure is only reported; any rows read before it stay in _reaches.
          Console.WriteLine("Error opening dbf file");
        }

        finally
        {
          // Runs after the explicit close as well, so the file is closed on both the success and
          // failure paths.
          dbf.CloseDbfFile();

        }
      }
      else if (Path.GetExtension(networkFile) == ".csv") 
      {
        // Plain comma split with no quoting. The first line gives the column names and each later
        // line one row, and rows may differ in length.
        StreamReader reader = new StreamReader(networkFile);

        string line = reader.ReadLine();
        String[] variables = line.Split(new char[] { ',' });
        for (int i = 0; i < variables.Length; i++)
        {
          _variables.Add(variables[i]);
        }

        while ((line = reader.ReadLine()) != null)
        {
          String[] data = line.Split(new char[] { ',' });
          List<string> reach = new List<string>();
          for (int i = 0; i < data.Length; i++)
          {
            reach.Add(data[i]);
          }
          _reaches.Add(reach);
        }
        reader.Close();
      }
    }

    public void WriteNetworkAsCSV(string networkFile)
    {
      StreamWriter sw = new StreamWriter(networkFile);
      sw.Write(_variables[0]);
      for (int i = 1; i < _variables.Count; i++)
      {
        sw.Write(",");
        sw.Write(_variables[i]);
      }
      sw.WriteLine();

      for (int i = 0; i < _reaches.Count; i++)
      {
        // Uses the column positions found by GetReaches, so that must have run first.
        int to = int.Parse(_reaches[i][_toColIndex]);
        int from = int.Parse(_reaches[i][_fromColIndex]);
        // A row is written while at least one copy of its edge remains in the forward map; rows of
        // removed edges are dropped.
        if (_network.ContainsKey(from) && _network[from].Contains(to))
        {
          sw.Write(_reaches[i][0]);
          for (int j = 1; j < _reaches[i].Count; j++)
          {
            sw.Write(",");
            sw.Write(_reaches[i][j]);
          }

          sw.WriteLine();
        }
      }

      sw.Close();
    }

    /// <summary>
    /// Writes every row unfiltered, including any columns and rows added by SplitLongReaches.
    /// </summary>
    public void WriteFullNetworkAsCSV(string networkFile)
    {
      StreamWriter sw = new StreamWriter(networkFile);
      sw.Write(_variables[0]);
      for (int i = 1; i < _variables.Count; i++)
      {
        sw.Write(",");
        sw.Write(_variables[i]);
      }
      sw.WriteLine();

      for (int i = 0; i < _reaches.Count; i++)
      {
        sw.Write(_reaches[i][0]);
        for (int j = 1; j < _reaches[i].Count; j++)
        {
          sw.Write(",");
          sw.Write(_reaches[i][j]);
        }

        sw.WriteLine();
      }

      sw.Close();
    }

    public void SplitLongReaches(int maxLength, string LengthCol, string ComIdColName, string fromColName, string toColName, string oldComidColName)
    {
      // New comids for split pieces count up from this value.
      long maxComid = 1000000000;

      // Find my indicies
      int lengthIndex = -1;
      int fromColIndex = -1;
      int toColIndex = -1;
      int comidIndex = -1;
      int oldComidIndex = -1;
      for (int i = 0; i < _variables.Count; i++)
      {
        // Find the length column
        if (_variables[i] == LengthCol)
        {
          lengthIndex = i;
        }

        //Find my from column
        if (_variables[i] == fromColName)
        {
          fromColIndex = i;
        }

        // Find the to column
        if (_variables[i] == toColName)
        {
          toColIndex = i;
        }

        //Find the comid column.
        if (_variables[i] == ComIdColName)
        {
          comidIndex = i;
        }

        if (_variables[i] == oldComidColName)
        {
          oldComidIndex = i;
        }
      }

      // The old comid column is optional; when it is absent it is added to the end of the rows
      // below.
      if (lengthIndex == -1 || fromColIndex == -1 || toColIndex == -1 || comidIndex == -1)
      {
        throw new Exception("Column not found");
      }
      // The next unused node id is one more than the largest id in either end column, so new
      // junctions never clash with existing nodes. Max throws on an empty table.
      int maxId = _reaches.Max(r => Math.Max(int.Parse(r[fromColIndex]), int.Parse(r[toColIndex]))) + 1;

      if (oldComidIndex == -1)
      {
        _variables.Add(oldComidColName);
        // The new column goes after the first row's last value. Rows shorter than that get the
        // comid appended below.
        oldComidIndex = _reaches[0].Count;
      }
      List<List<string>> newReaches = new List<List<string>>();

      for (int i = 0; i < _reaches.Count; i++)
      {


        double length = double.Parse(_reaches[i][lengthIndex]);
        int from = int.Parse(_reaches[i][fromColIndex]);
        int to = int.Parse(_reaches[i][toColIndex]);
        Int64 comid = Int64.Parse(_reaches[i][comidIndex]);
        if (_reaches[i].Count <= oldComidIndex)
        {
          _reaches[i].Add(comid.ToString());
        }
        else
        {
          _reaches[i][oldComidIndex] = comid.ToString();
        }
        // Reaches that start at node 0 are never split.
        if (length > maxLength && from != 0)
        {
          // Length 320 with maxLength 100 gives Round(3.2) - 1 = 2 extra pieces of 320 / 3 ≈
          // 106.67 each. Round uses banker's rounding, so 250 gives Round(2.5) = 2 and one extra
          // piece. A length below 1.5 × maxLength gives 0 and stays whole.
          int newSegmentNum = (int)Math.Round(length / maxLength) - 1;
          double newLength = (newSegmentNum == 0) ? length : length / (newSegmentNum + 1);

          _reaches[i][lengthIndex] = newLength.ToString();
          if (newSegmentNum > 0)
          {
            // The original row becomes the most downstream piece, starting at a new junction id.
            _reaches[i][fromColIndex] = maxId.ToString();

            // Each copy ends at the current new id and starts at the next one. With maxId 50 and
            // original ends A→B: the original becomes 50→B, the first copy 51→50 and the second
            // 52→51, whose start is then reset to A, giving A→51→50→B.
            for (int j = 0; j < newSegmentNum; j++)
            {
              List<string> newReach = new List<string>();
              for (int k = 0; k < _reaches[i].Count; k++)
              {
                newReach.Add(_reaches[i][k]);
              }

              // Copies keep the original comid in the old comid column, which was filled before
              // copying, but get a fresh comid here.
              newReach[comidIndex] = maxComid.ToString();
              ++maxComid;

              newReach[toColIndex] = maxId.ToString();
              ++maxId;

              newReach[fromColIndex] = maxId.ToString();

              newReaches.Add(newReach);
            }
            // The most upstream copy is reconnected to the original from node.
            newReaches[newReaches.Count-1][fromColIndex] = from.ToString();

          }
        }
      }

      Console.WriteLine("number of reaches = " + _reaches.Count);
      for (int i = 0; i < newReaches.Count; i++)
      {
        _reaches.Add(newReaches[i]);
      }
      Console.WriteLine("number of reaches = " + _reaches.Count);


    }

    public void GetReaches(string fromColumn, string toColumn)
    {
      // Both indexes stay -1 when a column name is missing, and the row lookups below then throw.
      _toColIndex = -1;
      _fromColIndex = -1;
      for (int i = 0; i < _variables.Count; i++)
      {

        if (_variables[i] == fromColumn)
        {
          _fromColIndex = i;
        }

        if (_variables[i] == toColumn)
        {
          _toColIndex = i;
        }

      }

      for (int i = 0; i < _reaches.Count; i++)
      {
        int from = int.Parse(_reaches[i][_fromColIndex]);
        int to = int.Parse(_reaches[i][_toColIndex]);

        if (_network.ContainsKey(from) == false)
        {
          _network.Add(from, new List<int>());
        }
        _network[from].Add(to);
        if (_reverseNetwork.ContainsKey(to) == false)
        {
          _reverseNetwork.Add(to, new List<int>());
        }

        // Adding a key for from as well puts every node of the table in the reverse map, so
        // RemoveSideChannels sees each node.
        if (_reverseNetwork.ContainsKey(from) == false)
        {
          _reverseNetwork.Add(from, new List<int>());
        }
        _reverseNetwork[to].Add(from);
      }
    }

    public void FindRoot()
    {
      List<int> root = new List<int>();

      // A root is a node with outgoing edges that appears in no node's downstream list, and
      // exactly one is required. Each candidate scans every list, so the cost grows with nodes
      // times edges.
      foreach (int n in _network.Keys)
      {
        bool isRoot = true;
        foreach (int m in _network.Keys)
        {
          if (_network[m].Contains(n) == true)
          {
            isRoot = false;
          }
        }

        if (isRoot == true)
        {
          root.Add(n);
        }
      }

      if (root.Count == 0 || root.Count > 1)
      {
        throw new Exception("Graph does not have a single root");
      }
      _root = root[0];
    }

    public void Remove(int from, int to)
    {
      // Throws KeyNotFoundException if from has no outgoing edges. Only one occurrence of the edge
      // is removed from each map.
      List<int> toRemove = _network[from];
      toRemove.Remove(to);
      _reverseNetwork[to].Remove(from);
      // Dropping the empty key makes Get return a fresh empty list and WriteNetworkAsCSV skip the
      // node. Reverse map keys are never removed.
      if (toRemove.Count == 0)
      {
        _network.Remove(from);
      }
    }

    public List<int> Get(int from)
    {
      if (_network.ContainsKey(from) == false)
      {
        return new List<int>();
      }
      // Returns the live list, so callers that remove edges while iterating must copy it first.
      return _network[from];
    }

    private int _root;
    public int Root
    {
      get { return _root; }
    }

    private int _toColIndex;
    private int _fromColIndex;

    public void RemovePath(Stack<int> path)
    {
      // Paths from RemoveSideChannels have their most upstream node on top, so each popped pair is
      // a forward edge from upstream to downstream. The stack is left empty.
      int to = path.Pop();
      while (path.Count > 0)
      {
        int from = path.Pop();
        Remove(to, from);
        to = from;
      }
    }

    public Dictionary<int, List<int>> ReverseNetwork
    {
      // Returns the live map, so callers see edge removals immediately.
      get { return _reverseNetwork; }
    }

  }
}
