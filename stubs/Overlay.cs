// Stand-in for the maker's notification overlay, Mvvm.Overlay.
// Every notification logs its text and is kept in NotificationLog, so a test can read what was shown.
// A notification with actions runs the one whose label the host chose beforehand in
// NotificationLog.ChosenAction, and none when nothing was chosen.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using JS.Common.Logging;
using Mvvm.Overlay.Notification;

namespace Mvvm.Overlay
{
    public enum OverlayMessageResult
    {
        Unspecified,
        OK
    }

    public class ProgressOverlayMessage
    {
        public static ProgressOverlayMessage Show(string message, bool indeterminate)
        {
            NotificationLog.Add("Progress", message, "Please wait");
            return new ProgressOverlayMessage();
        }

        public void RequestHide(OverlayMessageResult result) => NotificationLog.Add("Progress", "hidden", result.ToString());
    }
}

namespace Mvvm.Overlay.Notification
{
    public enum NotificationSeverity
    {
        Information,
        Warning,
        Error
    }

    public static class NotificationLog
    {
        private static readonly ILogger Logger = new ConsoleLogger("Notification");
        private static readonly List<string> ShownList = new List<string>();

        /// <summary>The label of the action that the host answers the next notifications with.</summary>
        public static string ChosenAction { get; set; }

        /// <summary>What was shown, one "kind: title: message" entry each.</summary>
        public static IReadOnlyList<string> Shown
        {
            get { lock (ShownList) return ShownList.ToList(); }
        }

        public static void Clear()
        {
            lock (ShownList) ShownList.Clear();
            ChosenAction = null;
        }

        internal static void Add(string kind, string message, string title, UserNotificationAction[] actions = null)
        {
            Logger.Info($"{kind}: {title}: {message}");
            lock (ShownList) ShownList.Add($"{kind}: {title}: {message}");
            actions?.FirstOrDefault(a => a.Label == ChosenAction)?.Action();
        }
    }

    public class UserNotificationAction
    {
        private UserNotificationAction(Action action, string label)
        {
            Action = action;
            Label = label;
        }

        public Action Action { get; }

        public string Label { get; }

        public static UserNotificationAction ForAction(Action action, string label) => new UserNotificationAction(action, label);

        public static UserNotificationAction NoOp(string label) => new UserNotificationAction(() => { }, label);
    }

    public static class ToastNotification
    {
        public static void Send(string message, string title, NotificationSeverity severity) => NotificationLog.Add("Toast " + severity, message, title);

        public static void SendWarning(string message, string title) => Send(message, title, NotificationSeverity.Warning);

        public static void SendError(string message, string title) => Send(message, title, NotificationSeverity.Error);
    }

    public static class UserNotification
    {
        public static void SendWarning(string message, string title, params UserNotificationAction[] actions) => NotificationLog.Add("User Warning", message, title, actions);

        public static void SendError(string message, string title, params UserNotificationAction[] actions) => NotificationLog.Add("User Error", message, title, actions);
    }

    public static class BlockingUserNotification
    {
        public static Task SendWarning(string message, string title, params UserNotificationAction[] actions)
        {
            NotificationLog.Add("Blocking Warning", message, title, actions);
            return Task.CompletedTask;
        }
    }
}
