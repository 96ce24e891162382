/*
 * Offers the two hooks that must both be installed: AddSerilogEnricher puts the filter into a
 * MassTransit pipe, where it pushes each context, and FromMassTransit registers SerilogEnricher on
 * a Serilog configuration, which reads it.
 */
using GreenPipes;
using Serilog;
using Serilog.Configuration;
using System;

namespace BraviMex.Logger.MassTransitEnricher.Extensions
{
    public static class MassTransitConfigurationExtension
    {
        public static void AddSerilogEnricher<T>(this IPipeConfigurator<T> configurator)
            where T : class, PipeContext
        {
            configurator.AddPipeSpecification(new SerilogEnricherSpecification<T>());
        }

        public static LoggerConfiguration FromMassTransit(this LoggerEnrichmentConfiguration configuration)
        {
            // Throws on a null configuration.
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            return configuration.With<SerilogEnricher>();
        }
    }
}
