/*
 * A pipe filter that makes the current pipe context visible to log enrichment while the rest of
 * the pipe runs. The using pops it after next.Send completes or throws.
 */
using System.Threading.Tasks;
using GreenPipes;

namespace BraviMex.Logger.MassTransitEnricher.Filter
{
    public class SerilogEnricherFilter<T> : IFilter<T>
        where T : class, PipeContext
    {
        public void Probe(ProbeContext context)
        {
            context.CreateFilterScope("SerilogEnricher");
        }

        public async Task Send(T context, IPipe<T> next)
        {
            using (PipeContextStack.Push(context))
            {
                await next.Send(context);
            }
        }
    }
}
