/*
 * Encodes a position in an execution log as text and parses it back. "L12,40" is Legacy with seq1
 * 12 and seq2 40, "S7" is Scoped with seq1 7, and anything else is Unknown. ToString writes the
 * same forms, plus "U" for Unknown.
 */
using System;

namespace Privobex.Otter.WebApplication.Pages.Executions
{
    internal struct ExecutionLogToken
    {
        internal int seq1;
        internal int seq2;
        internal Mode mode;

        public static ExecutionLogToken Parse(string s)
        {
            // A null, empty or blank token yields the default: Unknown mode with both sequences at
            // 0.
            if (string.IsNullOrWhiteSpace(s))
                return new ExecutionLogToken();

            if (s[0] == 'L')
            {
                var vals = s.Substring(1).Split(',');
                // "L5" or "L1,2,3" has the wrong count of parts and falls back to Unknown.
                if (vals.Length != 2)
                    return new ExecutionLogToken();

                // int.Parse throws on a non-numeric part, such as "Lx,1".
                return new ExecutionLogToken() { seq1 = int.Parse(vals[0]), seq2 = int.Parse(vals[1]), mode = Mode.Legacy };
            }
            else if (s[0] == 'S')
            {
                return new ExecutionLogToken() { seq1 = int.Parse(s.Substring(1)), mode = Mode.Scoped };
            }
            else
            {
                return new ExecutionLogToken();
            }
        }

        public override string ToString()
        {
            // "U" reads back as Unknown through Parse's final branch, so every mode round-trips.
            if (this.mode == Mode.Legacy)
                return "L" + seq1.ToString() + "," + seq2.ToString();
            else if (this.mode == Mode.Scoped)
                return "S" + seq1.ToString();
            else
                return "U";
        }

        internal enum Mode { Unknown, Legacy, Scoped }
    }
}
