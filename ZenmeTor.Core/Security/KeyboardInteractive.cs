/*
 * Immutable data for one keyboard-interactive round: a connection name, an optional instruction,
 * and prompts flagged for echoed input.
 */
using System.Collections.Generic;

namespace ZenmeTor.Core.Security;

public sealed record KeyboardInteractivePrompt(string Request, bool IsEchoed);

public sealed record KeyboardInteractiveRequest(string ConnectionName, string? Instruction, IReadOnlyList<KeyboardInteractivePrompt> Prompts);
