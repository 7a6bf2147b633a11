// Stand-in for Apple's Foundation (not available on Linux): only the members ZenrilioAI calls.
using System.Reflection;
using ObjCRuntime;

namespace Foundation;

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Interface)]
public sealed class RegisterAttribute : Attribute
{
    public RegisterAttribute(string name) => Name = name;
    public string? Name { get; set; }
}

[AttributeUsage(AttributeTargets.Method | AttributeTargets.Property | AttributeTargets.Constructor)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(string selector) => Selector = selector;
    public string? Selector { get; set; }
}

public enum NSKeyValueObservingOptions : ulong { New = 1, Initial = 4 }

/// <summary>What an observer hears; nothing here reads more than that the value changed.</summary>
public class NSObservedChange
{
}

/// <summary>The base of every platform object: a handle from <see cref="Runtime"/>, zero once disposed.</summary>
public class NSObject : IDisposable
{
    Dictionary<string, List<Action<NSObservedChange>>>? _observers;

    public NSObject() => Handle = Runtime.NextHandle();

    /// <summary>Stands for the object at an existing handle, or a fresh one when given zero.</summary>
    public NSObject(NativeHandle handle) => Handle = handle != NativeHandle.Zero ? handle : Runtime.NextHandle();

    public NativeHandle Handle { get; private set; }

    /// <summary>Calls the method carrying [Export(selector)] on this object; its result if it is an NSObject.</summary>
    public NSObject PerformSelector(Selector sel)
    {
        var m = ExportedMethod(sel.Name) ?? throw new RuntimeException($"unrecognized selector sent to instance: {sel.Name}");
        var args = m.GetParameters().Select(_ => (object?)null).ToArray();
        return m.Invoke(this, args) as NSObject;
    }

    /// <summary>The method carrying [Export(selector)], public or not; null when there is none.</summary>
    internal MethodInfo? ExportedMethod(string selector) =>
        GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .FirstOrDefault(m => m.GetCustomAttribute<ExportAttribute>()?.Selector == selector);

    /// <summary>Key-value observing: the callback runs each time <see cref="DidChangeValue"/> reports the key.
    /// Disposing the returned token stops it.</summary>
    public IDisposable AddObserver(string key, NSKeyValueObservingOptions options, Action<NSObservedChange> observer)
    {
        var observers = LazyInitializer.EnsureInitialized(ref _observers);
        lock (observers)
        {
            if (!observers.TryGetValue(key, out var list)) observers[key] = list = [];
            list.Add(observer);
        }
        if (options.HasFlag(NSKeyValueObservingOptions.Initial)) observer(new NSObservedChange());
        return new Token(() => { lock (observers) observers.GetValueOrDefault(key)?.Remove(observer); });
    }

    /// <summary>Tells the key's observers it changed (subclasses call this from their setters).</summary>
    public virtual void DidChangeValue(string key)
    {
        if (_observers is not { } observers) return;
        Action<NSObservedChange>[] list;
        lock (observers) list = observers.TryGetValue(key, out var l) ? [.. l] : [];
        if (list.Length == 0) return;
        var change = new NSObservedChange();
        foreach (var o in list) o(change);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing)
    {
        Handle = NativeHandle.Zero;
    }

    sealed class Token(Action stop) : IDisposable
    {
        Action? _stop = stop;
        public void Dispose() { _stop?.Invoke(); _stop = null; }
    }
}
