/*
 * Three connection states, declared in order from Disconnected through Connecting to Connected.
 */
namespace AlbeZo.Windows.ViewModels;

public enum ConnectionState
{
    Disconnected,
    Connecting,
    Connected
}
