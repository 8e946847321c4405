// Stand-in for Microsoft.AppCenter.Crashes (not served): TrackError writes the error to standard error.
using System;
using System.Collections.Generic;

namespace Microsoft.AppCenter.Crashes
{
    public static class Crashes
    {
        public static void TrackError(Exception exception, IDictionary<string, string> properties = null)
        {
            Console.Error.WriteLine($"[Crashes] {exception}");
            if (properties != null)
                foreach (var p in properties) Console.Error.WriteLine($"[Crashes]   {p.Key}={p.Value}");
        }
    }
}
