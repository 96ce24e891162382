/*
 * Keeps a stack of values per asynchronous flow, so nested pushes inside awaited code see their
 * own top item. Each change stores a new immutable stack in a fresh holder, so a child flow's
 * pushes do not show in the parent flow. Push returns a token whose Dispose pops the top once.
 * Current gives default when the stack is empty.
 */
using System;
using System.Collections.Immutable;
using System.Threading;

namespace BraviMex.Logger.MassTransitEnricher
{
    public static class AsyncLocalStack<T>
    {
        private static readonly AsyncLocal<LogicalContextData> Data = new AsyncLocal<LogicalContextData>();

        private class LogicalContextData
        {
            public ImmutableStack<T> Stack { get; set; }
        }

        /// <summary>
        /// The getter creates an empty stack on first read in a flow. The setter replaces the
        /// holder rather than mutating it, because one holder object could be reached from several
        /// copied execution contexts.
        /// </summary>
        private static ImmutableStack<T> CurrentContext
        {
            get
            {
                if (Data.Value == null)
                    Data.Value = new LogicalContextData {Stack = ImmutableStack<T>.Empty};

                return Data.Value.Stack;
            }
            set => Data.Value = new LogicalContextData {Stack = value};
        }

        public static T Current => Peek();

        public static IDisposable Push(T context)
        {
            CurrentContext = CurrentContext.Push(context);

            return new PopWhenDisposed();
        }

        private static void Pop()
        {
            ImmutableStack<T> stack = CurrentContext;
            // Popping an empty stack is skipped rather than throwing.
            if (!stack.IsEmpty)
                CurrentContext = stack.Pop();
        }

        private static T Peek()
        {
            ImmutableStack<T> stack = CurrentContext;
            return !stack.IsEmpty ? stack.Peek() : default;
        }

        private class PopWhenDisposed : IDisposable
        {
            /// <summary>
            /// Guards against a second Dispose popping an item that belongs to an outer push.
            /// </summary>
            private bool _disposed;

            public void Dispose()
            {
                if (_disposed)
                    return;

                Pop();

                _disposed = true;
            }
        }
    }
}
