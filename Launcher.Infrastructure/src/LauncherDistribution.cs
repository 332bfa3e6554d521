/*
 * Two values naming how the launcher is distributed.
 */
namespace Launcher.Infrastructure;

public enum LauncherDistribution
{
    Direct,
    MicrosoftStore
}
