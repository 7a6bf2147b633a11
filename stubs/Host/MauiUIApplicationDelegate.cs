// Stand-in for MAUI's iOS application layer (MauiUIApplicationDelegate, MauiUISceneDelegate), which
// exists only in MAUI's Apple assemblies: launches the app headless, with do-nothing handlers.
using Foundation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.Animations;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Internals;
using Microsoft.Maui.Handlers;
using Stubs;
using UIKit;

namespace Microsoft.Maui;

public abstract class MauiUIApplicationDelegate : UIResponder
{
    public static MauiUIApplicationDelegate? Current { get; private set; }

    protected MauiUIApplicationDelegate() => Current = this;

    protected abstract MauiApp CreateMauiApp();

    /// <summary>Builds the app, opens its window and starts its Shell, as MAUI does at launch.</summary>
    public virtual bool FinishedLaunching(UIApplication application, NSDictionary launchOptions)
    {
        var mauiApp = CreateMauiApp();
        var app = (Application)mauiApp.Services.GetRequiredService<IApplication>();
        HeadlessHandlers.Give(app, new MauiContext(new HostServices(mauiApp.Services)));
        var scope = mauiApp.Services.CreateScope();
        var context = new MauiContext(new HostServices(scope.ServiceProvider));
        var window = (Window)((IApplication)app).CreateWindow(new ActivationState(context));
        // Raised for each element of an added subtree, so each is given its own handler only.
        window.DescendantAdded += (_, e) => HeadlessHandlers.Give(e.Element, context, descendants: false);
        HeadlessHandlers.Give(window, context);
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        Headless.Up(app, window);
        return true;
    }

    /// <summary>Asked to open a URL of the app's own scheme; not handled unless the app says so.</summary>
    public virtual bool OpenUrl(UIApplication app, NSUrl url, NSDictionary options) => false;
}

public class MauiUISceneDelegate : UIResponder
{
}

/// <summary>The app's services, plus what the platform would provide: the main-thread animation
/// ticker and the alert, action sheet and prompt presenters.</summary>
sealed class HostServices(IServiceProvider inner) : IKeyedServiceProvider
{
    LoopTicker? _ticker;
    AnimationManager? _animations;

    public object? GetService(Type type) =>
        type == typeof(ITicker) ? _ticker ??= new LoopTicker(Headless.Loop)
        : type == typeof(IAnimationManager) ? _animations ??= new AnimationManager((ITicker)GetService(typeof(ITicker))!)
        : inner.GetService(type);

    public object? GetKeyedService(Type type, object? key) => key switch
    {
        "Microsoft.Maui.Controls.DisplayAlert" => (Func<Page, AlertArguments, Task<bool>>)((_, a) => Task.FromResult(Headless.Ask(a))),
        "Microsoft.Maui.Controls.DisplayActionSheet" => (Func<Page, ActionSheetArguments, Task<string?>>)((_, a) => Task.FromResult(Headless.Ask(a))),
        "Microsoft.Maui.Controls.DisplayPrompt" => (Func<Page, PromptArguments, Task<string?>>)((_, a) => Task.FromResult(Headless.Ask(a))),
        _ => (inner as IKeyedServiceProvider)?.GetKeyedService(type, key),
    };

    public object GetRequiredKeyedService(Type type, object? key) =>
        GetKeyedService(type, key) ?? throw new InvalidOperationException($"No service {type} keyed {key}.");
}

/// <summary>Do-nothing handlers: every element gets one (platform view: a plain object), and the
/// Shell's current content is created, as the platform's renderers would.</summary>
static class HeadlessHandlers
{
    sealed class NoView() : ViewHandler<IView, object>(new PropertyMapper<IElement, IElementHandler>(), Commands)
    {
        protected override object CreatePlatformView() => new();
    }

    /// <summary>A window's platform element is a UIKit window whose root view controller presents sheets.</summary>
    sealed class NoElement() : ElementHandler<IElement, object>(new PropertyMapper<IElement, IElementHandler>())
    {
        protected override object CreatePlatformElement() => VirtualView is IWindow ? new UIWindow { RootViewController = new UIViewController() } : new();
    }

    /// <summary>Focus as the system gives it: one view at a time has it.</summary>
    static IView? _focused;
    static readonly CommandMapper<IView, IViewHandler> Commands = new()
    {
        [nameof(IView.Focus)] = (_, view, request) =>
        {
            if (_focused != view && _focused != null) _focused.IsFocused = false;
            (_focused = view).IsFocused = true;
            (request as FocusRequest)?.TrySetResult(true);
        },
        [nameof(IView.Unfocus)] = (_, view, _) =>
        {
            view.IsFocused = false;
            if (_focused == view) _focused = null;
        },
    };

    /// <summary>Gives the element a handler, and its descendants too unless told not to.</summary>
    public static void Give(Element element, IMauiContext context, bool descendants = true)
    {
        if (element.Handler == null)
        {
            IElementHandler handler = element is IView ? new NoView() : new NoElement();
            handler.SetMauiContext(context);
            element.Handler = handler;
            if (element is Shell shell)
            {
                shell.PropertyChanged += (_, e) =>
                {
                    if (e.PropertyName is nameof(Shell.CurrentItem) or nameof(Shell.CurrentState)) Fill(shell);
                };
                Fill(shell);
            }
        }
        if (descendants)
            foreach (var child in ((IElementController)element).LogicalChildren.ToList()) Give(child, context);
    }

    static void Fill(Shell shell) => (shell.CurrentItem?.CurrentItem?.CurrentItem as IShellContentController)?.GetOrCreateContent();
}
