using System;
using System.Threading;
using Activation;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;

namespace VideoTools;

public static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // The update-apply mode runs without starting WinUI, and its result becomes the process
        // exit code.
        if (args is ["--apply-update", string stagingId])
        {
            return UpdateService.ApplyUpdateSafely(stagingId);
        }

        WinRT.ComWrappersSupport.InitializeComWrappers();
        Application.Start(p =>
        {
            SynchronizationContext.SetSynchronizationContext(new DispatcherQueueSynchronizationContext(DispatcherQueue.GetForCurrentThread()));
            new App();
            // Staging cleanup after an update runs in the background, so it does not delay
            // startup.
            if (args is ["--update-complete", string completedId])
            {
                _ = UpdateService.CleanupStagingAsync(completedId);
            }
        });
        return 0;
    }
}
