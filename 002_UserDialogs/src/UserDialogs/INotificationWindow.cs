/*
 * Notification window contract: set or read a ProgressJob, auto-close, and expose the WPF Window.
 */
using System.Windows;

namespace UserDialogs
{
    public interface INotificationWindow
    {
        void SetJob(ProgressJob job);

        ProgressJob GetJob();

        void AutoClose();

        Window AsWindow { get; }
        
    }
}
