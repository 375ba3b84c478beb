/*
 * Defines the result of an account session check: an outcome, the player's identity and token, or
 * an error text.
 */
namespace Alritix;

/// <summary>Outcome of a Mojang session check.</summary>
public enum AuthOutcome
{
	/// <summary>Session valid — the player owns the account.</summary>
	Success,
	/// <summary>Mojang said no — the session is invalid/expired. The client's own fault.</summary>
	BadCredentials,
	/// <summary>A definitive failure: timeout, server error, or an unparseable reply.</summary>
	Unreachable,
}

public struct AuthResult
{
	/// <summary>
	/// A default-initialised result reads as Success, because that is the enum's zero value.
	/// </summary>
	public AuthOutcome Outcome;
	public string Tag;
	public string Name;
	public string Token;
	public string Error;
}
