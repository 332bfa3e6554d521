using System.Text.Json.Serialization;
using Launcher.Core.Models;

namespace Launcher.Infrastructure;

/// <summary>
/// Default options, so the catalogue cache's names are SavedAt and Servers.
/// </summary>
[JsonSerializable(typeof(List<string>))]
[JsonSerializable(typeof(List<ServerVisitSnapshot>))]
[JsonSerializable(typeof(CatalogueCacheWriteDocument))]
internal partial class InfrastructureJsonContext : JsonSerializerContext;

[JsonSerializable(typeof(LauncherSettings))]
internal partial class LauncherSettingsJsonContext : JsonSerializerContext;
