using System;
using System.Buffers;
using System.Text.Json;
using System.Threading.Channels;

namespace Normetix.AiUsage.Infrastructure;

public sealed class ManagedExecutionFailure : Exception
{
    public string Category { get; }
    public ManagedExecutionFailure(string category) : base($"Managed Codex execution failed: {category}") { Category = category; }
}
