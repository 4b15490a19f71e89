// Stand-in for the maker's logging library (Jalmenex.Common.Tools.Logging), which is not available here:
// writes its lines to System.Diagnostics.Trace.
using System;
using System.Diagnostics;

namespace Jalmenex.Common.Tools.Logging
{
    public static class JalmenexLogging
    {
        public static void LogErrorException(Type type, string method, string name, Exception exception, string details = "") =>
            Trace.WriteLine($"ERROR {type.Name}.{method} [{name}] {details}: {exception}");

        public static void LogErrorMessage(Type type, string method, string name, string message, string details) =>
            Trace.WriteLine($"ERROR {type.Name}.{method} [{name}] {details}: {message}");

        public static void LogMethodStartingFinished(Type type, string method, string name, bool isStarting, string details) =>
            Trace.WriteLine($"{(isStarting ? "START" : "END")} {type.Name}.{method} [{name}] {details}");

        public static void LogElapsedTime(Type type, string method, TimeSpan elapsed) =>
            Trace.WriteLine($"TIME {type.Name}.{method}: {elapsed.TotalMilliseconds} ms");
    }
}
