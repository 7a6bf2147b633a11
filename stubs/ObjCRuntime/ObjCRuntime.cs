// Stand-in for Apple's ObjCRuntime (not available on Linux): only the members ZenrilioAI calls.
// Handles are plain numbers given out by NSObject; classes and selectors are names registered here.
using System.Collections.Concurrent;
using Foundation;

namespace ObjCRuntime;

/// <summary>An object's handle: a number that stands for it, zero for none.</summary>
public readonly record struct NativeHandle(nint Handle)
{
    public static readonly NativeHandle Zero = default;
    public static implicit operator nint(NativeHandle h) => h.Handle;
    public static implicit operator NativeHandle(nint h) => new(h);
}

/// <summary>A method name; its handle is a number unique to the name.</summary>
public class Selector
{
    static readonly ConcurrentDictionary<string, nint> Handles = new();

    public Selector(string name) => Name = name;
    public string Name { get; }

    public static nint GetHandle(string name) => Handles.GetOrAdd(name, _ => Runtime.NextHandle());
}

/// <summary>A class looked up by its registered name: a C# type carrying [Register(name)] or of that name.</summary>
public class Class
{
    static readonly ConcurrentDictionary<string, nint> Handles = new();

    /// <summary>Zero when no loaded type is registered under the name, as for a class the runtime doesn't know.</summary>
    public static nint GetHandle(string name) => Handles.GetOrAdd(name, n =>
    {
        var type = AppDomain.CurrentDomain.GetAssemblies()
            .SelectMany(a => { try { return a.GetTypes(); } catch { return []; } })
            .FirstOrDefault(t => (t.GetCustomAttributes(typeof(RegisterAttribute), false).FirstOrDefault() as RegisterAttribute)?.Name == n
                || (typeof(NSObject).IsAssignableFrom(t) && t.Name == n));
        return type == null ? 0 : Runtime.NextHandle();
    });
}

public class MarshalManagedExceptionEventArgs : EventArgs
{
    public Exception Exception { get; set; } = null!;
}

public delegate void MarshalManagedExceptionHandler(object sender, MarshalManagedExceptionEventArgs args);

public class RuntimeException : Exception
{
    public RuntimeException(string message) : base(message) { }
}

public static class Runtime
{
    static long _next;

    /// <summary>Raised when a C# exception escapes a callback from the platform; the host raises it
    /// through <see cref="OnManagedException"/>.</summary>
    public static event MarshalManagedExceptionHandler? MarshalManagedException;

    public static void OnManagedException(Exception e) =>
        MarshalManagedException?.Invoke(typeof(Runtime), new MarshalManagedExceptionEventArgs { Exception = e });

    /// <summary>A number no object, class or selector has had yet: all come from one count, as addresses would.</summary>
    internal static nint NextHandle() => (nint)Interlocked.Increment(ref _next);

    /// <summary>Always null: no native runtime here makes objects at handles, so none is known by its handle.</summary>
    public static NSObject? GetNSObject(nint handle) => null;

    public static T? GetNSObject<T>(nint handle) where T : NSObject => GetNSObject(handle) as T;

    /// <summary>With owns set, the caller's reference is handed over; nothing else to release here.</summary>
    public static T? GetNSObject<T>(nint handle, bool owns) where T : NSObject => GetNSObject(handle) as T;
}
