namespace AlbeZo.Windows.ViewModels;

/// <summary>
/// Runs an asynchronous action from a binding. The busy flags of MainViewModel, through the
/// canExecute delegate, keep a running action from being started again.
/// </summary>
public sealed class AsyncRelayCommand : RelayCommand
{
    public AsyncRelayCommand(Func<Task> execute, Func<bool>? canExecute = null)
        : base(async () => await execute(), canExecute)
    {
    }
}
