/*
 * Loads a reach table into a Network, prunes edges so the graph becomes a tree hanging from its
 * single root, and writes the remaining rows back out as CSV. LoadNetwork must run first, since it
 * builds the adjacency maps and finds the root that RemoveCycles starts from. RemoveSideChannels
 * walks upstream through the reverse map and RemoveCycles walks downstream from the root. Both
 * delete edges through Network.Remove, and WriteNetwork then keeps only the rows whose edge
 * survives.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace NetworkTools
{
  public class CleanNetwork
  {
    private Network _network;
    public CleanNetwork()
    {
      _network = new Network();
    }

    /// <summary>
    /// Order matters: GetReaches needs the column names read by Load, and FindRoot needs the edges
    /// built by GetReaches. FindRoot throws unless exactly one node has no incoming edge.
    /// </summary>
    public void LoadNetwork(string networkLocation, string fromColumn, string toColumn)
    {
      _network.Load(networkLocation);
      _network.GetReaches(fromColumn, toColumn);
      _network.FindRoot();
    }

    public void WriteNetwork(string networkLocation)
    {
      _network.WriteNetworkAsCSV(networkLocation);
    }

    public void RemoveCycles()
    {
      // Breadth-first walk from the root. The first edge to reach a node is kept, and any later
      // edge into an already visited node is deleted, whether it closes a loop or joins a second
      // branch.
      int root = _network.Root;
      List<int> visited = new List<int>();
      Queue<int> update = new Queue<int>();
      update.Enqueue(root);
      visited.Add(root);

      while (update.Count > 0)
      {
        int from = update.Dequeue();
        // Copied because Remove edits the same list that Get returns, which would shift the
        // indexes mid-loop.
        List<int> outFlow = new List<int>(_network.Get(from));
        for (int i = 0; i < outFlow.Count; i++)
        {
          int to = outFlow[i];
          if (visited.Contains(to))
          {
            _network.Remove(from, to);
            Console.WriteLine("Removing cycle are from " + from + " to " + to);
          }
          else
          {
            root = to;
            visited.Add(to);
            update.Enqueue(to);
          }
        }
      }
    }

    public void RemoveSideChannels()
    {
      // For each node with more than one upstream neighbour (node 0 excluded), search upstream
      // breadth-first until two paths meet at an already visited node. Each partial path is a
      // stack whose top is its most upstream node. Remove never deletes keys from the reverse map,
      // so this key enumeration stays valid while edges are removed.
      foreach (int n in _network.ReverseNetwork.Keys)
      {
        if (n != 0 && _network.ReverseNetwork[n].Count > 1)
        {
          List<Stack<int>> errorPaths = new List<Stack<int>>();
          List<Stack<int>> foundPaths = new List<Stack<int>>();

          List<int> visited = new List<int>();
          Queue<int> update = new Queue<int>();
          update.Enqueue(n);
          visited.Add(n);
          Stack<int> p = new Stack<int>();
          p.Push(n);
          foundPaths.Add(p);
          while (update.Count > 0 && errorPaths.Count == 0)
          {
            int to = update.Dequeue();
            List<int> inFlow = _network.ReverseNetwork[to];
            List<Stack<int>> toUpdate = new List<Stack<int>>();
            for (int i = 0; i < foundPaths.Count; i++)
            {
              Stack<int> path = foundPaths[i];
              if (path.Peek() == to)
              {
                toUpdate.Add(path);
              }
            }
            for (int i = 0; i < inFlow.Count; i++)
            {
              int from = inFlow[i];
              for (int j = 0; j < toUpdate.Count; j++)
              {
                // A stack built from the reversed enumeration keeps the same order, so this copies
                // the path and then extends it upstream by one node.
                Stack<int> s = new Stack<int>(toUpdate[j].Reverse());
                s.Push(from);
                if (visited.Contains(from))
                {
                  errorPaths.Add(s);
                }
                else
                {
                  foundPaths.Add(s);
                }
              }
              if (!visited.Contains(from))
              {
                visited.Add(from);
                update.Enqueue(from);
              }
              else
              {
                // The node was already reached by another branch, so every found path ending at it
                // also counts as a meeting path.
                for (int j = 0; j < foundPaths.Count; j++)
                {
                  if (foundPaths[j].Peek() == from)
                  {
                    errorPaths.Add(foundPaths[j]);
                  }
                }
              }
            }
            for (int i = 0; i < toUpdate.Count; i++)
            {
              foundPaths.Remove(toUpdate[i]);
            }
          }
          // Starting at 1 keeps the first collected path. Every other meeting path is removed edge
          // by edge, which leaves fewer routes into the node.
          for (int i = 1; i < errorPaths.Count; i++)
          {
            Console.Write("Removing ");
            PrintPath(errorPaths[i]);
            _network.RemovePath(errorPaths[i]);
          }
        }
      }
      return;
    }

    private void PrintPath(Stack<int> path)
    {
      Console.Write("Path: ");
      foreach (int n in path)
      {
        Console.Write(" ");
        Console.Write(n);
      }
      Console.WriteLine();
    }
  }
}
