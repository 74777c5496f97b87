// Stand-in for the backend server (almetro-web-server.exe), which is outside this project.
// It prints the feature-pack variables the app hands it and runs until it is stopped.
using System;
using System.Collections;
using System.Linq;
using System.Threading;

internal static class Program
{
    private static void Main()
    {
        foreach (var pair in Environment.GetEnvironmentVariables().Cast<DictionaryEntry>()
                     .Where(e => ((string)e.Key).StartsWith("ALMETRO_FEATURE_PACK_", StringComparison.Ordinal))
                     .OrderBy(e => (string)e.Key))
        {
            Console.WriteLine($"{pair.Key}={pair.Value}");
        }
        Console.Out.Flush();
        Thread.Sleep(Timeout.Infinite);
    }
}
