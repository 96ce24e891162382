/*
 * Adds MassTransit message identifiers to log events written while a message pipe is running. It
 * reads the pipe context pushed by SerilogEnricherFilter and asks it for a MessageContext payload.
 * If there is no pipe or no such payload, the event is left unchanged. Otherwise it adds four
 * properties, using Guid.Empty for missing identifiers, and never overwrites a property that
 * already exists.
 */
using GreenPipes;
using MassTransit;
using Serilog.Core;
using Serilog.Events;
using System;

namespace BraviMex.Logger.MassTransitEnricher
{
    public class SerilogEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory factory)
        {
            var data = GetData();

            if (data != null)
            {
                // nameof makes the property names "ConversationId", "CorrelationId", "RequestId"
                // and "MessageId".
                logEvent.AddPropertyIfAbsent(new LogEventProperty(nameof(data.ConversationId),
                    new ScalarValue(data.ConversationId ?? Guid.Empty)));
                logEvent.AddPropertyIfAbsent(new LogEventProperty(nameof(data.CorrelationId),
                    new ScalarValue(data.CorrelationId ?? Guid.Empty)));
                logEvent.AddPropertyIfAbsent(new LogEventProperty(nameof(data.RequestId),
                    new ScalarValue(data.RequestId ?? Guid.Empty)));
                logEvent.AddPropertyIfAbsent(new LogEventProperty(nameof(data.MessageId),
                    new ScalarValue(data.MessageId ?? Guid.Empty)));
            }
        }

        private static SerilogEnricherData GetData()
        {
            var pipe = PipeContextStack.Current;

            return ExtractDataFromMessageContext(pipe);
        }

        private static SerilogEnricherData ExtractDataFromMessageContext(PipeContext pipe)
        {
            MessageContext context = null;
            // With no pipe, the call is skipped and context stays null.
            pipe?.TryGetPayload(out context);

            if (context == null)
                return null;

            return new SerilogEnricherData
            {
                ConversationId = context.ConversationId,
                CorrelationId = context.CorrelationId,
                MessageId = context.MessageId,
                RequestId = context.RequestId
            };
        }
    }

    /// <summary>
    /// Carries the four nullable identifiers between extraction and Enrich.
    /// </summary>
    internal class SerilogEnricherData
    {
        public Guid? ConversationId { get; set; }
        public Guid? CorrelationId { get; set; }
        public Guid? MessageId { get; set; }
        public Guid? RequestId { get; set; }
    }
}
