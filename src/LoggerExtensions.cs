/*
 * Lets a caller write logger.Here() to attach its own member name, file path and line, which the
 * compiler fills in at the call site. The values go through the shared validation's three-argument
 * overload, so all three method-name properties carry the bare member name. The result is a
 * contextual logger carrying those six properties. SetValidation must run first.
 */
using System.Runtime.CompilerServices;
using Serilog;

namespace BraviMex.Logger
{
    public static class LoggerExtensions
    {
        private static ILoggerValidation _validation;

        public static void SetValidation(ILoggerValidation validation)
        {
            _validation = validation;
        }

        public static ILogger Here(this ILogger logger,
            [CallerMemberName] string memberName = "",
            [CallerFilePath] string sourceFilePath = "",
            [CallerLineNumber] int sourceLineNumber = 0)
        {
            EnricherData data = _validation.CreateEnricherData(memberName, sourceFilePath, sourceLineNumber);

            // nameof yields "MethodName", "FileLine" and so on, the same property names that
            // EventTypeEnricher adds.
            return logger
            .ForContext(nameof(data.MethodName), data.MethodName)
            .ForContext(nameof(data.MethodNameWithDeclaringTypeName), data.MethodNameWithDeclaringTypeName)
            .ForContext(nameof(data.MethodNameWithDeclaringTypeFullName), data.MethodNameWithDeclaringTypeFullName)
            .ForContext(nameof(data.FileName), data.FileName)
            .ForContext(nameof(data.FilePath), data.FilePath)
            .ForContext(nameof(data.FileLine), data.FileLine);
        }
    }
}
