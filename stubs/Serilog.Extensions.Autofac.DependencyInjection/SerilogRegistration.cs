// Stand-in for the Serilog.Extensions.Autofac.DependencyInjection package: creates the Serilog
// logger and registers Microsoft.Extensions.Logging's ILoggerFactory and ILogger<T> on it, by
// handing on to the served Serilog.Extensions.Logging.
using Autofac;
using Microsoft.Extensions.Logging;
using Serilog.Extensions.Logging;

namespace Serilog.Extensions.Autofac.DependencyInjection
{
    public static class SerilogRegistration
    {
        public static ContainerBuilder RegisterSerilog(this ContainerBuilder builder, LoggerConfiguration loggerConfiguration)
        {
            Log.Logger = loggerConfiguration.CreateLogger();
            builder.RegisterInstance(new SerilogLoggerFactory(Log.Logger, dispose: true)).As<ILoggerFactory>();
            builder.RegisterGeneric(typeof(Logger<>)).As(typeof(ILogger<>)).SingleInstance();
            return builder;
        }
    }
}
