/*
 * Adds caller details to log events by walking the call stack past frames whose method belongs to
 * Serilog's own assembly. For each frame outside that assembly, it has the shared
 * ILoggerValidation shape the names and file details, then adds six properties only where the
 * event lacks them. The loop keeps going until a frame has no method, so the first qualifying
 * frame's values win. SetValidation must run before any event is enriched; NcLogger.CreateLogger
 * does this.
 */
using System.Diagnostics;
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace BraviMex.Logger
{
    public class EventTypeEnricher : ILogEventEnricher
    {
        /// <summary>
        /// Static because Enrich.With&lt;T&gt;() creates the enricher through its parameterless
        /// constructor, so no instance field could be filled.
        /// </summary>
        private static ILoggerValidation _validation;

        public static void SetValidation(ILoggerValidation validation)
        {
            _validation = validation;
        }

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // The walk starts at depth 3, so Enrich itself at depth 0 and the next two frames are
            // never examined.
            int level = 3;

            while (true)
            {
                var frame = new StackFrame(level, true);

                // Past the last frame there is no method: MethodName falls back to UnknownMethod
                // unless an earlier frame already set it, and the walk ends.
                if (!frame.HasMethod())
                {
                    logEvent.AddPropertyIfAbsent(new LogEventProperty("MethodName", new ScalarValue(EnricherData.UnknownMethod)));
                    return;
                }

                var method = frame.GetMethod();

                // A null method or declaring type compares unequal to Serilog's assembly, so that
                // frame still counts as the caller and its null names become UnknownMethod.
                if (method?.DeclaringType?.Assembly != typeof(Log).Assembly)
                {
                    var methodName = method?.Name;
                    var methodDeclaringTypeName = method?.DeclaringType?.Name;
                    var methodDeclaringTypeFullName = method?.DeclaringType?.FullName;
                    var fileName = frame.GetFileName();
                    var fileLine = frame.GetFileLineNumber();

                    EnricherData data = _validation.CreateEnricherData(methodName, methodDeclaringTypeName,
                        methodDeclaringTypeFullName, fileName, fileLine);

                    logEvent.AddPropertyIfAbsent(new LogEventProperty("MethodName", new ScalarValue(data.MethodName)));
                    logEvent.AddPropertyIfAbsent(new LogEventProperty("MethodNameWithDeclaringTypeName", new ScalarValue(data.MethodNameWithDeclaringTypeName)));
                    logEvent.AddPropertyIfAbsent(new LogEventProperty("MethodNameWithDeclaringTypeFullName", new ScalarValue(data.MethodNameWithDeclaringTypeFullName)));
                    logEvent.AddPropertyIfAbsent(new LogEventProperty("FileName", new ScalarValue(data.FileName)));
                    logEvent.AddPropertyIfAbsent(new LogEventProperty("FilePath", new ScalarValue(data.FilePath)));
                    logEvent.AddPropertyIfAbsent(new LogEventProperty("FileLine", new ScalarValue(data.FileLine)));
                }

                level++;
            }
        }
    }
}
