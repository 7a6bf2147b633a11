// Stand-in for Apple's Foundation (not available on Linux): only the members ZenrilioAI calls.
using System.Reflection;
using ObjCRuntime;

namespace Foundation;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute() { }
    public RegisterAttribute(string name) => Name = name;
    public string? Name { get; set; }
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute() { }
    public ExportAttribute(string selector) => Selector = selector;
    public string? Selector { get; set; }
}

public enum NSKeyValueObservingOptions : ulong { New = 1, Old = 2, OldNew = 3, Initial = 4, Prior = 8 }

/// <summary>What an observer hears: the key that changed and its new value when asked for.</summary>
public class NSObservedChange
{
    public NSObservedChange(string key, object? newValue) { Key = key; NewValue = newValue; }
    public string Key { get; }
    public object? NewValue { get; }
}

/// <summary>The base of every platform object: a handle registered with <see cref="Runtime"/> until disposed.</summary>
public class NSObject : IDisposable
{
    readonly Dictionary<string, List<Action<NSObservedChange>>> _observers = new();

    public NSObject() => Handle = Runtime.Register(this);

    /// <summary>Stands for the object at an existing handle, or a fresh one when given zero.</summary>
    public NSObject(NativeHandle handle) => Handle = Runtime.Register(this, handle);

    public NativeHandle Handle { get; private set; }

    /// <summary>Calls the method carrying [Export(selector)] on this object; its result if it is an NSObject.</summary>
    public NSObject PerformSelector(Selector sel)
    {
        var m = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(x => x.GetCustomAttribute<ExportAttribute>()?.Selector == sel.Name)
            ?? throw new RuntimeException($"unrecognized selector sent to instance: {sel.Name}");
        var args = m.GetParameters().Select(_ => (object?)null).ToArray();
        return m.Invoke(this, args) as NSObject;
    }

    /// <summary>Key-value observing: the callback runs each time <see cref="DidChangeValue"/> reports the key.
    /// Disposing the returned token stops it.</summary>
    public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
    {
        lock (_observers)
        {
            if (!_observers.TryGetValue(key, out var list)) _observers[key] = list = [];
            list.Add(observer);
        }
        if (options.HasFlag(NSKeyValueObservingOptions.Initial)) observer(new NSObservedChange(key, ValueForKey(key)));
        return new Token(() => { lock (_observers) _observers.GetValueOrDefault(key)?.Remove(observer); });
    }

    public virtual void WillChangeValue(string key) { }

    /// <summary>Tells the key's observers it changed (subclasses call this from their setters).</summary>
    public virtual void DidChangeValue(string key)
    {
        Action<NSObservedChange>[] list;
        lock (_observers) list = _observers.TryGetValue(key, out var l) ? [.. l] : [];
        if (list.Length == 0) return;
        var change = new NSObservedChange(key, ValueForKey(key));
        foreach (var o in list) o(change);
    }

    /// <summary>The C# property whose name matches the key (first letter either case).</summary>
    object? ValueForKey(string key) =>
        GetType().GetProperty(char.ToUpperInvariant(key[0]) + key[1..], BindingFlags.Instance | BindingFlags.Public)?.GetValue(this);

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        if (Handle == NativeHandle.Zero) return;
        Runtime.Forget(Handle);
        Handle = NativeHandle.Zero;
    }

    public override string ToString() => GetType().Name;

    sealed class Token(Action stop) : IDisposable
    {
        Action? _stop = stop;
        public void Dispose() { _stop?.Invoke(); _stop = null; }
    }
}
