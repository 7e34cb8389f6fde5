// Stand-in for the JalmeZo application server's ThreadManagement: a pool work item that keeps the
// caller's culture.
using System.Globalization;
using System.Threading;

namespace Dravodor.JalmeZo.ThreadManagement
{
    public static class MonitoredThreadPoolLocalized
    {
        public static bool QueueUserWorkItem(WaitCallback callback, string name)
        {
            var culture = Thread.CurrentThread.CurrentCulture;
            var uiCulture = Thread.CurrentThread.CurrentUICulture;
            return ThreadPool.QueueUserWorkItem(state =>
            {
                Thread.CurrentThread.CurrentCulture = culture;
                Thread.CurrentThread.CurrentUICulture = uiCulture;
                callback(state);
            }, name);
        }
    }
}
