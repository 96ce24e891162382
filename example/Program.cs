/*
 * Runs the logger end to end: it writes two events directly, then starts an in-memory MassTransit
 * bus whose "greetings" endpoint has the Serilog enricher and a handler that logs each Greeting,
 * sends two messages, and waits for both to be handled before shutting down.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using BraviMex.Logger;
using BraviMex.Logger.MassTransitEnricher.Extensions;
using MassTransit;

namespace Example
{
    public class Greeting
    {
        public string Text { get; set; }
    }

    public static class Program
    {
        public static async Task Main()
        {
            var logger = NcLogger.CreateLogger();
            logger.Information("A plain event");
            logger.Here().Information("An event through Here()");

            // Starts at 2, one count per Send below; each handled message signals once.
            var consumed = new CountdownEvent(2);
            var bus = Bus.Factory.CreateUsingInMemory(cfg => cfg.ReceiveEndpoint("greetings", e =>
            {
                e.AddSerilogEnricher();
                e.Handler<Greeting>(context =>
                {
                    logger.Information("Consumed {Text}", context.Message.Text);
                    consumed.Signal();
                    return Task.CompletedTask;
                });
            }));
            await bus.StartAsync();

            var endpoint = await bus.GetSendEndpoint(new Uri("queue:greetings"));
            await endpoint.Send(new Greeting { Text = "hello" });
            await endpoint.Send(new Greeting { Text = "correlated" }, context => context.CorrelationId = Guid.NewGuid());

            // Returns after 30 seconds even if a message was not consumed; the result is not
            // checked.
            consumed.Wait(TimeSpan.FromSeconds(30));
            await bus.StopAsync();
            logger.Dispose();
        }
    }
}
