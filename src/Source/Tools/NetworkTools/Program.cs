/*
 * Command-line entry point. -cleanNetwork takes a network file and its from and to column names,
 * and removes side channels before cycles. -splitNetwork takes the file, the maximum length and
 * the length, comid, from, to and old comid column names. Both write <name>New.csv beside the
 * input, and any other first argument does nothing.
 */
using System.IO;


namespace NetworkTools
{
  class Program
  {
    static void Main(string[] args)
    {
      if (args[0] == "-cleanNetwork")
      {
        CleanNetwork cleanNetwork = new CleanNetwork();
        cleanNetwork.LoadNetwork(args[1], args[2], args[3]);
        cleanNetwork.RemoveSideChannels();
        cleanNetwork.RemoveCycles();
        string outNetwork = Path.Combine(Path.GetDirectoryName(args[1]),
          Path.GetFileNameWithoutExtension(args[1]) + "New.csv");
        cleanNetwork.WriteNetwork(outNetwork);
      }
      else if (args[0] == "-splitNetwork")
      {
        Network network = new Network();
        network.Load(args[1]);
        network.SplitLongReaches(int.Parse(args[2]), args[3], args[4], args[5], args[6], args[7]);
        string outNetwork = Path.Combine(Path.GetDirectoryName(args[1]),
          Path.GetFileNameWithoutExtension(args[1]) + "New.csv");
        network.WriteFullNetworkAsCSV(outNetwork);
      }
    }
  }
}
