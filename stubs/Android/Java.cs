// Stand-in for the Java types that Mono.Android binds (Java.Lang, Java.IO, Java.Interop) and for the one
// type each of the Java namespaces that the Android code names in its `using` lines.
using System.Diagnostics;

namespace Java.Lang
{
    /// <summary>Base of every bound Java object.</summary>
    public class Object : IDisposable
    {
        public Object() { }
        public Object(IntPtr handle, global::Android.Runtime.JniHandleOwnership transfer) { Handle = handle; }
        public IntPtr Handle { get; }
        public void Dispose() { }
    }

    /// <summary>java.lang.String: a string boxed as a Java object (Pair values, for example).</summary>
    public sealed class String : Object
    {
        private readonly string _value;
        public String(string value) { _value = value ?? throw new ArgumentNullException(nameof(value)); }
        public string ToLowerCase() => _value.ToLowerInvariant();
        public override string ToString() => _value;
        public override bool Equals(object obj) => obj is String s && s._value == _value;
        public override int GetHashCode() => _value.GetHashCode();
    }

    /// <summary>java.lang.Class: names a bound type (GetSystemService takes one).</summary>
    public sealed class Class : Object
    {
        private Class(Type type) { Type = type; }
        public Type Type { get; }
        public string Name => Type.FullName;
        public static Class FromType(Type type) => new Class(type ?? throw new ArgumentNullException(nameof(type)));
    }

    public class Exception : System.Exception
    {
        public Exception() { }
        public Exception(string message) : base(message) { }
    }

    public class IllegalStateException : Exception
    {
        public IllegalStateException(string message) : base(message) { }
    }

    /// <summary>java.lang.Runtime: Exec starts the command as a process or throws IOException, as Java does.</summary>
    public sealed class Runtime : Object
    {
        private static readonly Runtime Instance = new Runtime();
        public static Runtime GetRuntime() => Instance;

        public Process Exec(string command)
        {
            var parts = command.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0) throw new ArgumentException("Empty command", nameof(command));
            try
            {
                var info = new ProcessStartInfo(parts[0]) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
                foreach (var arg in parts.Skip(1)) info.ArgumentList.Add(arg);
                return new Process(System.Diagnostics.Process.Start(info));
            }
            catch (System.ComponentModel.Win32Exception e)
            {
                throw new Java.IO.IOException($"Cannot run program \"{parts[0]}\": {e.Message}");
            }
        }
    }

    public sealed class Process : Object
    {
        internal Process(System.Diagnostics.Process process) { OsProcess = process; }
        public System.Diagnostics.Process OsProcess { get; }
        public int WaitFor() { OsProcess.WaitForExit(); return OsProcess.ExitCode; }
        public void Destroy() { if (!OsProcess.HasExited) OsProcess.Kill(); OsProcess.Dispose(); }
    }
}

namespace Java.IO
{
    public class IOException : Java.Lang.Exception
    {
        public IOException(string message) : base(message) { }
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute : Attribute
    {
        public ExportAttribute() { }
        public ExportAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

// Namespaces that the Android code imports without using anything from them: one type each.
namespace Java.Util.Logging { public sealed class LogManager : Java.Lang.Object { } }
namespace Java.Security { public sealed class KeyStore : Java.Lang.Object { } }
namespace Javax.Xml.Validation { public abstract class SchemaFactory : Java.Lang.Object { } }
namespace Org.Json { public sealed class JSONObject : Java.Lang.Object { } }
namespace Org.Xmlpull.V1 { public interface IXmlPullParser { } }
