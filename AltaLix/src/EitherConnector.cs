/*
 * Puts an ApiConnector and a subscription connector behind one IAgentConnector, and picks between
 * them again on every access, never once for good. The subscription factory runs at most once, on
 * the first read of Subscription, and its result is cached even when it is null. Any member that
 * reads Subscription can trigger that first build. AskAsync, KeepsSessions and NoToolsGap go
 * through Now, so flipping the useSubscription callback sends the next call elsewhere.
 */
using SymposiumAI;

namespace AltaLix;

// The API key and the subscription at once: every call goes to whichever is actually on.
// Errors from a question can be reworded by the optional reword function.
public sealed class EitherConnector : IAgentConnector
{
	readonly ApiConnector _api;
	readonly Func<IAgentConnector?> _makeSubscription;
	readonly Func<bool> _useSubscription;
	readonly Func<AgentException, AgentException>? _reword;
	IAgentConnector? _subscription;
	/// <summary>
	/// Tells "not built yet" apart from "built and got null", so a factory that returns null is not
	/// called again.
	/// </summary>
	bool _made;

	public EitherConnector(ApiConnector api, Func<IAgentConnector?> makeSubscription, Func<bool> useSubscription,
		Func<AgentException, AgentException>? reword = null)
	{
		_api = api;
		_makeSubscription = makeSubscription;
		_useSubscription = useSubscription;
		_reword = reword;
	}

	public ApiConnector Api
	{
		get => _api;
	}

	public IAgentConnector? Subscription
	{
		get
		{
			if (!_made)
			{
				_subscription = _makeSubscription();
				_made = true;
			}

			return _subscription;
		}
	}

	public bool HasSubscription
	{
		get => Subscription is not null;
	}

	public bool OnSubscription
	{
		// The && short-circuits, so while the callback is false the factory is not run here.
		get => _useSubscription() && Subscription is not null;
	}

	public bool Streams
	{
		// Plain API use counts as streaming; on the subscription, only one connector type does.
		get => !OnSubscription || Subscription is ClaudeCodeConnector;
	}

	IAgentConnector Now
	{
		// If the callback is true but the factory returned null, calls fall back to _api.
		get => OnSubscription && Subscription is not null ? Subscription : _api;
	}

	public string? Problem
	{
		// On the subscription branch Subscription is non-null, since OnSubscription was true; its
		// message gets an ordinal swap of "on this PC" for "on this Mac".
		get => !OnSubscription ? _api.Problem
			: Subscription!.Problem?.Replace("on this PC", "on this Mac", StringComparison.Ordinal);
	}

	public async Task<AgentReply> AskAsync(string prompt, string folder, AgentAccess access, CancellationToken cancel)
	{
		try
		{
			return await Now.AskAsync(prompt, folder, access, cancel);
		}
		catch (AgentException error) when (_reword is not null)
		{
			throw _reword(error);
		}
	}

	public bool CanEdit
	{
		get => false;
	}

	public bool HasTools
	{
		get => false;
	}

	public bool KeepsSessions
	{
		get => Now.KeepsSessions;
	}

	public string NoToolsGap
	{
		get => Now.NoToolsGap;
	}

	public (string Exe, string Args)? SignInCommand => OnSubscription ? Subscription!.SignInCommand : null;

	public Task<bool?> SignedInAsync(CancellationToken cancel)
	{
		// This ignores the callback and asks any built subscription, which may run the factory.
		// With no subscription it yields a null result.
		return Subscription?.SignedInAsync(cancel) ?? Task.FromResult<bool?>(null);
	}
}
