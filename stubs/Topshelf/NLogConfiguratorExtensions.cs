// Stand-in for Topshelf.NLog (not served here): sends the host's own messages to NLog.
using NLog;

namespace Topshelf.NLog
{
    public static class NLogConfiguratorExtensions
    {
        public static void UseNLog(this HostConfigurator configurator)
        {
            var logger = LogManager.GetLogger("Topshelf");
            configurator.Info = logger.Info;
            configurator.Error = (ex, message) => logger.Error(ex, message);
        }
    }
}
