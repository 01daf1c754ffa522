using System.Text.Json;

namespace UserDialogs
{
    // A subscriber of ResidentUserProcess: it is handed, on the UI thread, each message of its type.
    public abstract class UserNotificationManager
    {
        public abstract void Notify(JsonDocument jsonDoc, uint uiFlags);
    }
}
