using GreenPipes;
using System;

namespace BraviMex.Logger.MassTransitEnricher
{
    /// <summary>
    /// Fixes AsyncLocalStack to PipeContext, so the filter and the enricher share one stack per
    /// flow.
    /// </summary>
    internal static class PipeContextStack
    {
        public static IDisposable Push(PipeContext context)
        {
            return AsyncLocalStack<PipeContext>.Push(context);
        }

        public static PipeContext Current => AsyncLocalStack<PipeContext>.Current;
    }
}
