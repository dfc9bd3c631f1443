// Stand-in for the cloud calling service: the console program. Its port is the first argument
// (5080 when missing); each typed line plays the other parties (see Cloud.Execute).
using System;
using System.IO;
using System.Threading;

namespace WebexCloud;

public static class Program
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 ? int.Parse(args[0]) : 5080;
        using var cloud = new Cloud(port, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")) { Log = Console.WriteLine };
        Console.WriteLine($"stand-in service on http://127.0.0.1:{port}, events on ws://127.0.0.1:{port}/events");
        string line;
        while ((line = Console.ReadLine()) != null)
            Console.WriteLine(cloud.Execute(line));

        // With no console left, serve until stopped.
        Thread.Sleep(Timeout.Infinite);
    }
}
