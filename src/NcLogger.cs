/*
 * Builds the application's Serilog logger from JSON settings and environment variables, then adds
 * thread, correlation-header, caller and MassTransit enrichment with an asynchronous console sink.
 * It also hands one LoggerValidation to both static holders that EventTypeEnricher and Here()
 * read, so those must be set before any logging.
 */
using System;
using System.IO;
using Microsoft.Extensions.Configuration;
using BraviMex.Logger.MassTransitEnricher.Extensions;
using Serilog;
using Serilog.Events;

namespace BraviMex.Logger
{
    public static class NcLogger
    {
        public static string AppSettingsFileName { get; private set; }

        public static Serilog.Core.Logger CreateLogger(string jsonConfigFileName = "")
        {
            // With no name given, the name comes from ASPNETCORE_ENVIRONMENT: "Staging" gives
            // "appsettings.Staging.json", and unset or blank gives "appsettings.json".
            // AppSettingsFileName changes only on this branch.
            if (string.IsNullOrWhiteSpace(jsonConfigFileName))
            {
                var env = Environment.GetEnvironmentVariable("ASPNETCORE_ENVIRONMENT");

                jsonConfigFileName =
                    String.IsNullOrWhiteSpace(env) ? "appsettings.json" : "appsettings." + env + ".json";

                AppSettingsFileName = jsonConfigFileName;
            }
            // appsettings.json is required, the chosen file is optional, and later sources
            // override earlier ones, so environment variables take precedence.
            var builder = new ConfigurationBuilder()
                .SetBasePath(Directory.GetCurrentDirectory())
                .AddJsonFile("appsettings.json")
                .AddJsonFile(jsonConfigFileName, true)
                .AddEnvironmentVariables();
            var configuration = builder.Build();

            var validation = new LoggerValidation();

            EventTypeEnricher.SetValidation(validation);
            LoggerExtensions.SetValidation(validation);

            // Console output is buffered asynchronously, holding up to 10000 events, and uses a
            // fixed template with the Verbose minimum level.
            return new LoggerConfiguration().ReadFrom
                .Configuration(configuration)
                .Enrich.WithThreadId()
                .Enrich.With<EventTypeEnricher>()
                .Enrich.WithCorrelationIdHeader("x-uid")
                .Enrich.FromMassTransit()
                .WriteTo.Async(w => w
                    .Console(restrictedToMinimumLevel: LogEventLevel.Verbose,
                        outputTemplate:
                        "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}"), bufferSize: 10000)
                .CreateLogger();
        }
    }
}
