namespace System.Text.RegularExpressions.Generated {
    using System;
    using System.Buffers;
    using System.Resources;
    using System.Runtime.CompilerServices;
    using System.Text.RegularExpressions;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    [SkipLocalsInit]
    internal sealed class JsonApiRegex : Regex
    {
        /// <summary>Cached, thread-safe singleton instance.</summary>
        internal static readonly JsonApiRegex Instance = new();
    
        private JsonApiRegex()
        {
            pattern = /*lang=regex*/"^/api/json";
            roptions = System.Text.RegularExpressions.RegexOptions.None;
            ValidateMatchTimeout(RegexTimeoutSettings.s_defaultTimeout);
            internalMatchTimeout = RegexTimeoutSettings.s_defaultTimeout;
            factory = new RunnerFactory();
            capsize = 1;
        }
    
        /// <summary>Provides a <see cref="RegexRunner"/> instance that can be used by the Regex object.</summary>
        private sealed class RunnerFactory : RegexRunnerFactory
        {
            /// <summary>Creates an instance of a <see cref="RegexRunner"/> used by Regex interpreter.</summary>
            protected override RegexRunner CreateInstance() => new Runner();
    
            /// <summary>Provides the runner that contains the custom logic implementing the specified regular expression.</summary>
            private sealed class Runner : RegexRunner
            {
                protected override void Scan(ReadOnlySpan<char> inputSpan)
                {
                    if (TryFindNextPossibleStartingPosition(inputSpan))
                    {
                        if (!TryMatchAtCurrentPosition(inputSpan))
                        {
                            runtextpos = inputSpan.Length;
                        }
                    }
                }
    
                private bool TryFindNextPossibleStartingPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    if (pos <= inputSpan.Length - 9 &&
                        pos == 0)
                    {
                        runtextpos = pos;
                        return true;
                    }
                    runtextpos = inputSpan.Length;
                    return false;
                }
    
                private bool TryMatchAtCurrentPosition(ReadOnlySpan<char> inputSpan)
                {
                    int pos = runtextpos;
                    int matchStart = pos;
                    ReadOnlySpan<char> slice = inputSpan.Slice(pos);
    
                    // ^
                    if (pos != 0)
                    {
                        return false;
                    }
    
                    // "/api/json"
                    if (!slice.StartsWith("/api/json"))
                    {
                        return false;
                    }
                    pos += 9;
    
                    // The input matched.
                    runtextpos = pos;
                    Capture(0, matchStart, pos);
                    return true;
                }
            }
        }
    }

    /// <summary>Helper settings used by generated regular expressions.</summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Text.RegularExpressions.Generator", "10.0.15.2326")]
    internal static class RegexTimeoutSettings
    {
        /// <summary>Default timeout value set in <see cref="AppContext"/>, or <see cref="Regex.InfiniteMatchTimeout"/> if none was set.</summary>
        internal static readonly TimeSpan s_defaultTimeout = AppContext.GetData("REGEX_DEFAULT_MATCH_TIMEOUT") is TimeSpan timeout ? timeout : Regex.InfiniteMatchTimeout;

        /// <summary>Whether <see cref="s_defaultTimeout"/> is non-infinite.</summary>
        internal static readonly bool s_hasTimeout = s_defaultTimeout != Regex.InfiniteMatchTimeout;
    }
}
