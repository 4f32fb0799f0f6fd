// Stand-in for Hardcodet.NotifyIcon.Wpf, which no registry here serves: the tray icon under the
// name MainWindow uses, handing all of its work on to H.NotifyIcon.Wpf's TaskbarIcon.
namespace Hardcodet.Wpf.TaskbarNotification
{
    public class TaskbarIcon : H.NotifyIcon.TaskbarIcon
    {
    }
}
