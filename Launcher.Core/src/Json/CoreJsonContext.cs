using System.Text.Json.Serialization;
using Launcher.Core.Models;

namespace Launcher.Core.Json;

/// <summary>
/// Default options, so catalogue rows match the list-based cache save.
/// </summary>
[JsonSerializable(typeof(ServerSummary))]
public partial class CoreJsonContext : JsonSerializerContext;
