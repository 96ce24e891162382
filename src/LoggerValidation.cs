/*
 * Turns raw caller details into the display strings stored in EnricherData, replacing missing
 * values with UnknownMethod or an empty string. Both enrichment paths share one instance through
 * the interface.
 */
using System.IO;

namespace BraviMex.Logger
{
    public interface ILoggerValidation
    {
        EnricherData CreateEnricherData(string methodName, string filePath, int fileLine);
        EnricherData CreateEnricherData(string methodName, string declaringTypeName,
            string declaringTypeFullName, string filePath, int fileLine);
    }

    public class LoggerValidation : ILoggerValidation
    {
        /// <summary>
        /// With no declaring type known, all three method-name fields get the same bare name. For
        /// example, ("Run", "/src/App.cs", 12) gives "Run" three times, "App.cs", "/src/App.cs" and
        /// "12". A line of 0 or less gives an empty FileLine.
        /// </summary>
        public EnricherData CreateEnricherData(string methodName, string filePath, int fileLine)
        {
            return new EnricherData
            {
                MethodName = methodName ?? EnricherData.UnknownMethod,
                MethodNameWithDeclaringTypeName = methodName ?? EnricherData.UnknownMethod,
                MethodNameWithDeclaringTypeFullName = methodName ?? EnricherData.UnknownMethod,
                FileName = !string.IsNullOrEmpty(filePath) ? Path.GetFileName(filePath) : string.Empty,
                FilePath = !string.IsNullOrEmpty(filePath) ? filePath : string.Empty,
                FileLine = fileLine > 0 ? $"{fileLine}" : string.Empty
            };
        }

        /// <summary>
        /// Example: ("Send", "Foo", "A.Foo", "/src/Foo.cs", 7) gives "Send", "Foo.Send",
        /// "A.Foo.Send", "Foo.cs", "/src/Foo.cs", "7". A null type name gives UnknownMethod, while
        /// an empty one gives an empty string. A null methodName with a type present gives "Foo.".
        /// </summary>
        public EnricherData CreateEnricherData(string methodName, string declaringTypeName,
            string declaringTypeFullName, string filePath, int fileLine)
        {
            return new EnricherData
            {
                MethodName = methodName ?? EnricherData.UnknownMethod,
                MethodNameWithDeclaringTypeName = declaringTypeName != null ? (!string.IsNullOrEmpty(declaringTypeName) ? $"{declaringTypeName}.{methodName}" : string.Empty) : EnricherData.UnknownMethod,
                MethodNameWithDeclaringTypeFullName = declaringTypeFullName != null ? (!string.IsNullOrEmpty(declaringTypeFullName) ? $"{declaringTypeFullName}.{methodName}" : string.Empty) : EnricherData.UnknownMethod,
                FileName = !string.IsNullOrEmpty(filePath) ? Path.GetFileName(filePath) : string.Empty,
                FilePath = !string.IsNullOrEmpty(filePath) ? filePath : string.Empty,
                FileLine = fileLine > 0 ? $"{fileLine}" : string.Empty
            };
        }
    }
}
