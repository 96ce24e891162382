/*
 * Lets MassTransit's pipe builder install SerilogEnricherFilter. Validate reports nothing, so
 * configuration is never rejected here. Apply adds a fresh filter each time a pipe is built.
 */
using GreenPipes;
using System.Collections.Generic;
using System.Linq;
using BraviMex.Logger.MassTransitEnricher.Filter;

namespace BraviMex.Logger.MassTransitEnricher
{
    public class SerilogEnricherSpecification<T> : IPipeSpecification<T>
        where T : class, PipeContext
    {
        public IEnumerable<ValidationResult> Validate()
        {
            return Enumerable.Empty<ValidationResult>();
        }

        public void Apply(IPipeBuilder<T> builder)
        {
            builder.AddFilter(new SerilogEnricherFilter<T>());
        }
    }
}
