// Stand-in for the host's SDK (UC.Common): the host's log (standard error here) and its raw data
// log (the trace listeners here).
using System;

namespace UC.Common.Logging;

public static class Logger
{
    public static void Trace(string message) => Write("TRACE", message);

    public static void Warning(string message) => Write("WARN", message);

    public static void Exception(Exception exception) => Write("ERROR", exception.ToString());

    private static void Write(string level, string message) => Console.Error.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {message}");
}

public enum DataDirection { None, Internal, ClientToServer, ServerToClient }

public static class DataLogger
{
    public static void Log(string source, DataDirection direction, string data) => System.Diagnostics.Trace.WriteLine($"{source} {direction}: {data}");
}
