/*
 * Plays the transition sound only when it is audible and the deployed state has actually changed.
 */
namespace PortableTerminal;

internal static class TransitionSound
{
    internal static bool ShouldPlay(bool wasDeployed, bool deployed, bool audible) =>
        audible && wasDeployed != deployed;
}
