using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace System.Text.RegularExpressions
{
    /// <summary>
    /// net48 has no regex source generator. The attribute keeps each pattern and its
    /// options where they are declared; <c>CpeNameNormalizer.Declared</c> builds the regex from it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = false)]
    internal sealed class GeneratedRegexAttribute : Attribute
    {
        public GeneratedRegexAttribute(string pattern, RegexOptions options = RegexOptions.None)
        {
            Pattern = pattern;
            Options = options;
        }

        public string Pattern { get; }
        public RegexOptions Options { get; }
    }
}

namespace BrateTia.Common.Intelligence
{
    public static partial class CpeNameNormalizer
    {
        private static readonly ConcurrentDictionary<string, Regex> DeclaredRegexes = new();

        private static partial Regex ArchSuffixParens() => Declared();
        private static partial Regex ArchTokens() => Declared();
        private static partial Regex VersionPrefixWord() => Declared();
        private static partial Regex LocaleSuffix() => Declared();
        private static partial Regex DashVersionTail() => Declared();
        private static partial Regex TrailingVersion() => Declared();
        private static partial Regex EditionTail() => Declared();
        private static partial Regex YearTail() => Declared();
        private static partial Regex BracketedTail() => Declared();
        private static partial Regex MultiSpace() => Declared();

        /// <summary>Builds, once, the regex that the calling method's [GeneratedRegex] declares.</summary>
        private static Regex Declared([CallerMemberName] string method = "") =>
            DeclaredRegexes.GetOrAdd(method, name =>
            {
                var attribute = typeof(CpeNameNormalizer)
                    .GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)!
                    .GetCustomAttribute<GeneratedRegexAttribute>()!;
                return new Regex(attribute.Pattern, attribute.Options);
            });
    }
}
