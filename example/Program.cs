/*
 * Main points OBTANIX_BENCH at Bench.xml in the program's folder before it creates the network. It
 * then opens a session with Pump.sid from that folder and prints Gain, GainPercent and Mode before
 * and after writing GainPercent. Print pairs names and values by index.
 */
using System;
using System.IO;
using Obtanix.Automation;

// Connects to the bench device of Bench.xml over TCP/IP, reads values, writes one and reads it back.
internal static class Program
{
    private static void Main()
    {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        Environment.SetEnvironmentVariable("OBTANIX_BENCH", Path.Combine(folder, "Bench.xml"));
        string[] names = { "Gain", "GainPercent", "Mode" };

        using (IpNetwork network = Tasks.CreateIpNetwork())
        using (Session session = network.CreateServlinkTcpSession("localhost", Path.Combine(folder, "Pump.sid"), "service", 2))
        {
            Console.WriteLine("Connected to application " + session.ApplicationIdentifier);
            Print(names, session.ReadValues(names));
            string[] errors = session.WriteValues(new[] { "GainPercent" }, new[] { "375" });
            // An empty first error string counts as success; any other text is printed after a
            // colon.
            Console.WriteLine("Wrote GainPercent = 375" + (errors[0].Length > 0 ? ": " + errors[0] : ""));
            Print(names, session.ReadValues(names));
        }
    }

    private static void Print(string[] names, Value[] values)
    {
        for (int i = 0; i < names.Length; i++)
        {
            Console.WriteLine("  {0} = {1}{2}", names[i], values[i], values[i].ErrorMessage);
        }
    }
}
