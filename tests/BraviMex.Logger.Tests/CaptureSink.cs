using System;
using System.Collections.Generic;
using System.IO;
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace BraviMex.Logger.Tests
{
    /// <summary>
    /// Keeps the events of a logger made by NcLogger.CreateLogger; its appsettings.json names this
    /// sink, and each test runs in a new current directory that holds those files.
    /// </summary>
    public static class CaptureSink
    {
        public static readonly List<LogEvent> Events = new List<LogEvent>();

        public const string Settings =
            "{\"Serilog\":{\"Using\":[\"BraviMex.Logger.Tests\"],\"MinimumLevel\":\"Information\",\"WriteTo\":[{\"Name\":\"Capture\"}]}}";

        public static LoggerConfiguration Capture(this LoggerSinkConfiguration configuration)
        {
            return configuration.Sink(new Sink());
        }

        /// <summary>Runs CreateLogger in a new directory that holds the given files.</summary>
        public static Serilog.Core.Logger CreateLogger(string fileName = "", params (string Name, string Text)[] files)
        {
            Events.Clear();
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(directory);
            foreach (var file in files)
                File.WriteAllText(Path.Combine(directory, file.Name), file.Text);

            var previous = Directory.GetCurrentDirectory();
            Directory.SetCurrentDirectory(directory);
            try
            {
                return NcLogger.CreateLogger(fileName);
            }
            finally
            {
                Directory.SetCurrentDirectory(previous);
            }
        }

        public static Serilog.Core.Logger CreateLogger() => CreateLogger("", ("appsettings.json", Settings));

        public static string Text(this LogEvent logEvent, string name)
        {
            return logEvent.Properties.TryGetValue(name, out var value) ? (value as ScalarValue)?.Value?.ToString() : null;
        }

        private class Sink : ILogEventSink
        {
            public void Emit(LogEvent logEvent) => Events.Add(logEvent);
        }
    }
}
