using Courier.Models;

namespace Courier.Services;

/// <summary>
/// The result of checking one test rule (<see cref="TestRule"/>) against a response:
/// its name, whether it passed, and a message.
/// </summary>
public sealed record TestOutcome(string Name, bool Passed, string Message);

/// <summary>
/// The result of one extract rule (<see cref="ExtractRule"/>): the rule, the value it
/// pulled out of the response, and an error where it found nothing.
/// </summary>
public sealed record ExtractOutcome(ExtractRule Rule, string Value, string Error);
