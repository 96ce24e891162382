/*
 * Tests the logger through the capture sink: configuration file lookup and console output,
 * call-site properties from Here() and from the stack walk, enricher data validation,
 * AsyncLocalStack flow, MassTransit ids on consumed messages, and the correlation id from an HTTP
 * header. Each logger is built through CaptureSink.CreateLogger, which clears the shared Events
 * list, so checks such as Single count only that logger's events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BraviMex.Logger.MassTransitEnricher;
using BraviMex.Logger.MassTransitEnricher.Extensions;
using GreenPipes;
using MassTransit;
using Microsoft.AspNetCore.Http;
using Serilog.Debugging;
using Xunit;

namespace BraviMex.Logger.Tests
{
    // The console, the current directory and environment variables are process-wide.
    [Collection("Process")]
    public class LoggerTests
    {
        [Fact]
        public void Settings_come_from_the_environment_file_a_named_file_and_reach_the_console()
        {
            // The settings name the level once, so this copy differs only in a Debug minimum
            // level; a Debug event getting through shows which file was read.
            var debug = CaptureSink.Settings.Replace("Information", "Debug");
            Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", "X");
            try
            {
                // With ASPNETCORE_ENVIRONMENT set to X, appsettings.X.json overrides the base
                // file's Information level, so the Debug event is kept.
                using (var logger = CaptureSink.CreateLogger("", ("appsettings.json", CaptureSink.Settings), ("appsettings.X.json", debug)))
                    logger.Debug("from X");
                Assert.Equal("appsettings.X.json", NcLogger.AppSettingsFileName);
                Assert.Single(CaptureSink.Events);

                // No appsettings.X.json exists here and the Debug event still comes through, so
                // named.json was read; AppSettingsFileName is still expected to report the
                // environment file name.
                using (var logger = CaptureSink.CreateLogger("named.json", ("appsettings.json", CaptureSink.Settings), ("named.json", debug)))
                    logger.Debug("from named");
                Assert.Equal("appsettings.X.json", NcLogger.AppSettingsFileName);
                Assert.Single(CaptureSink.Events);
            }
            finally
            {
                // Cleared so later tests read only appsettings.json.
                Environment.SetEnvironmentVariable("ASPNETCORE_ENVIRONMENT", null);
            }

            // A directory without appsettings.json makes CreateLogger throw FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => CaptureSink.CreateLogger("", ("other.json", "{}")));

            var console = Console.Out;
            var output = new StringWriter();
            // The settings name only the Capture sink, yet a time-stamped console line is
            // expected; swapping Console.Out lets the test read it.
            Console.SetOut(output);
            try
            {
                using (var logger = CaptureSink.CreateLogger())
                    logger.Information("Hello {Name}", "you");
            }
            finally
            {
                Console.SetOut(console);
            }
            // Multiline lets ^ and $ match that one line anywhere in the output, e.g. "[09:00:00
            // INF] Hello you".
            Assert.Matches(new Regex(@"^\[\d\d:\d\d:\d\d INF\] Hello you$", RegexOptions.Multiline), output.ToString());
        }

        [Fact]
        public void Here_gives_the_call_site_over_the_stack_walk()
        {
            using (var logger = CaptureSink.CreateLogger())
            {
                // The call, Line() and FilePath() share one source line, so the caller-info values
                // match what Here() captured.
                logger.Here().Information("here"); var line = Line(); var path = FilePath();

                var logEvent = CaptureSink.Events.Single();
                // Through Here(), the name with declaring type is expected to be the bare method
                // name, unlike the stack walk below.
                Assert.Equal(nameof(Here_gives_the_call_site_over_the_stack_walk), logEvent.Text("MethodName"));
                Assert.Equal(nameof(Here_gives_the_call_site_over_the_stack_walk), logEvent.Text("MethodNameWithDeclaringTypeName"));
                Assert.Equal(Path.GetFileName(path), logEvent.Text("FileName"));
                // Here() gives the full compile-time path, so it is compared exactly.
                Assert.Equal(path, logEvent.Text("FilePath"));
                Assert.Equal(line.ToString(), logEvent.Text("FileLine"));
            }
        }

        [Fact]
        public void Stack_walk_gives_the_calling_method_and_thread()
        {
            using (var logger = CaptureSink.CreateLogger())
            {
                logger.Information("plain"); var line = Line(); var fileName = Path.GetFileName(FilePath());

                var logEvent = CaptureSink.Events.Single();
                Assert.Equal(nameof(Stack_walk_gives_the_calling_method_and_thread), logEvent.Text("MethodName"));
                // The stack walk also gives the declaring type, both short and with its namespace.
                Assert.Equal("LoggerTests.Stack_walk_gives_the_calling_method_and_thread", logEvent.Text("MethodNameWithDeclaringTypeName"));
                Assert.Equal("BraviMex.Logger.Tests.LoggerTests.Stack_walk_gives_the_calling_method_and_thread", logEvent.Text("MethodNameWithDeclaringTypeFullName"));
                // The event is built on the calling thread, so its ThreadId is this thread's
                // managed id.
                Assert.Equal(Environment.CurrentManagedThreadId.ToString(), logEvent.Text("ThreadId"));
                Assert.Equal(fileName, logEvent.Text("FileName"));
                // Only the file name at the end of the path is checked.
                Assert.EndsWith(fileName, logEvent.Text("FilePath"));
                Assert.Equal(line.ToString(), logEvent.Text("FileLine"));
            }
        }

        [Fact]
        public void Validation_rules()
        {
            var validation = new LoggerValidation();
            Assert.Equal(EnricherData.UnknownMethod, validation.CreateEnricherData("Run", null, null, "", 1).MethodNameWithDeclaringTypeName);
            Assert.Equal("", validation.CreateEnricherData("Run", "", "", "", 1).MethodNameWithDeclaringTypeFullName);
            Assert.Equal("", validation.CreateEnricherData("Run", "/src/App/Foo.cs", 0).FileLine);
            Assert.Equal("", validation.CreateEnricherData("Run", "Worker", "App.Worker", "/src/App/Foo.cs", -1).FileLine);
            var data = validation.CreateEnricherData("Run", "Worker", "App.Worker", "/src/App/Foo.cs", 42);
            Assert.Equal(("Worker.Run", "Foo.cs", "42"), (data.MethodNameWithDeclaringTypeName, data.FileName, data.FileLine));
        }

        [Fact]
        public async Task AsyncLocalStack_keeps_pushes_inside_their_flow()
        {
            Assert.Null(AsyncLocalStack<string>.Current);

            using (AsyncLocalStack<string>.Push("outer"))
            {
                // PushInside pushes without disposing, but its change stays in its own async flow,
                // so the caller still sees outer afterwards.
                await PushInside();
                Assert.Equal("outer", AsyncLocalStack<string>.Current);

                var inner = AsyncLocalStack<string>.Push("inner");
                inner.Dispose();
                // A second Dispose must not pop outer.
                inner.Dispose();
                Assert.Equal("outer", AsyncLocalStack<string>.Current);
            }
            Assert.Null(AsyncLocalStack<string>.Current);
        }

        private static async Task PushInside()
        {
            AsyncLocalStack<string>.Push("inside");
            // After the yield the method resumes in a continuation and must still see its own
            // push.
            await Task.Yield();
            Assert.Equal("inside", AsyncLocalStack<string>.Current);
        }

        public class Ping
        {
        }

        [Fact]
        public async Task MassTransit_ids_reach_events_only_where_the_pipe_has_the_enricher()
        {
            Assert.Throws<ArgumentNullException>(() => MassTransitConfigurationExtension.FromMassTransit(null));

            var logger = CaptureSink.CreateLogger();
            var consumed = new TaskCompletionSource<ConsumeContext<Ping>>();
            // The local function reads consumed when it runs, so the reassignment in each loop
            // turn reaches it.
            Task Consume(ConsumeContext<Ping> context)
            {
                logger.Information("consumed");
                consumed.SetResult(context);
                return Task.CompletedTask;
            }
            var selfLog = new List<string>();
            // Serilog internal errors collect here; none are expected from the enricher.
            SelfLog.Enable(message => selfLog.Add(message));
            var bus = Bus.Factory.CreateUsingInMemory(cfg =>
            {
                // A send context carries no MessageContext payload: the enricher adds nothing there.
                cfg.ConfigureSend(s =>
                {
                    s.AddSerilogEnricher();
                    s.UseExecute(c => logger.Information("sending"));
                });
                cfg.ReceiveEndpoint("with", e =>
                {
                    e.AddSerilogEnricher();
                    e.Handler<Ping>(Consume);
                });
                // Same handler with no enricher, to check that the ids are then absent.
                cfg.ReceiveEndpoint("without", e => e.Handler<Ping>(Consume));
            });
            await bus.StartAsync();
            try
            {
                var correlationId = Guid.NewGuid();
                foreach (var queue in new[] { "with", "without" })
                {
                    CaptureSink.Events.Clear();
                    // A fresh source per queue, since a completed one cannot be set again.
                    consumed = new TaskCompletionSource<ConsumeContext<Ping>>();
                    var endpoint = await bus.GetSendEndpoint(new Uri("queue:" + queue));
                    await endpoint.Send(new Ping(), c => c.CorrelationId = correlationId);
                    // WaitAsync throws TimeoutException if nothing is consumed within 30 seconds.
                    var context = await consumed.Task.WaitAsync(TimeSpan.FromSeconds(30));

                    // The send pipe has the enricher too, but the sending event gets no MessageId.
                    Assert.Null(CaptureSink.Events.Single(x => x.MessageTemplate.Text == "sending").Text("MessageId"));
                    var logEvent = CaptureSink.Events.Single(x => x.MessageTemplate.Text == "consumed");
                    var with = queue == "with";
                    // Ids come from the consume context only on the with queue, CorrelationId
                    // being the one set at send.
                    Assert.Equal(with ? context.MessageId.ToString() : null, logEvent.Text("MessageId"));
                    Assert.Equal(with ? context.ConversationId.ToString() : null, logEvent.Text("ConversationId"));
                    Assert.Equal(with ? correlationId.ToString() : null, logEvent.Text("CorrelationId"));
                }
                Assert.Empty(selfLog);
            }
            finally
            {
                SelfLog.Disable();
                await bus.StopAsync();
                logger.Dispose();
            }
        }

        [Fact]
        public void Correlation_id_comes_from_the_x_uid_header()
        {
            // HttpContextAccessor keeps its context in async-local storage shared by its
            // instances, so the logger can find this request's x-uid header without being handed
            // this accessor.
            var accessor = new HttpContextAccessor { HttpContext = new DefaultHttpContext() };
            accessor.HttpContext.Request.Headers["x-uid"] = "abc";
            try
            {
                using (var logger = CaptureSink.CreateLogger())
                    logger.Information("request");
                Assert.Equal("abc", CaptureSink.Events.Single().Text("CorrelationId"));
            }
            finally
            {
                // Cleared so this request does not leak into later logging on this flow.
                accessor.HttpContext = null;
            }
        }

        /// <summary>
        /// The compiler fills in the caller's line number; FilePath below likewise gets the
        /// caller's source path.
        /// </summary>
        private static int Line([CallerLineNumber] int line = 0) => line;

        private static string FilePath([CallerFilePath] string path = "") => path;
    }
}
