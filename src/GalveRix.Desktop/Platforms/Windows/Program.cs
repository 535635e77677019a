/*
 * Windows entry point: sets up COM wrappers, starts WinUI, and installs a dispatcher-backed
 * synchronization context on its thread before creating App, so awaits resume on that thread.
 */
namespace GalveRix.Desktop.WinUI;

public static class Program
{
    [System.STAThread]
    static void Main(string[] args)
    {
        WinRT.ComWrappersSupport.InitializeComWrappers();
        Microsoft.UI.Xaml.Application.Start(_ =>
        {
            var context = Microsoft.UI.Dispatching.DispatcherQueue.GetForCurrentThread();
            System.Threading.SynchronizationContext.SetSynchronizationContext(
                new Microsoft.UI.Dispatching.DispatcherQueueSynchronizationContext(context));
            new App();
        });
    }
}
