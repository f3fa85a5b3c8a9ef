// Stand-in for the Serilog.Sinks.LogstashHttp package: hands the events on to the served
// Serilog.Sinks.Http sink, which posts them as JSON to the given address.
using Serilog.Configuration;

namespace Serilog
{
    public static class LogstashHttpSinkExtensions
    {
        public static LoggerConfiguration LogstashHttp(this LoggerSinkConfiguration sinkConfiguration, string logstashUri)
        {
            return sinkConfiguration.Http(logstashUri, queueLimitBytes: null);
        }
    }
}
