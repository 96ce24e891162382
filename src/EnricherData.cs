/*
 * Plain string holder for caller details that both enrichment paths turn into log properties.
 * UnknownMethod stands in for a name that could not be resolved.
 */
namespace BraviMex.Logger
{
    public class EnricherData
    {
        public const string UnknownMethod = "<unknown method>";
        public string MethodName;
        public string MethodNameWithDeclaringTypeName;
        public string MethodNameWithDeclaringTypeFullName;
        public string FileName;
        public string FilePath;
        public string FileLine;
    }
}
