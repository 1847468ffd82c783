/*
 * Boots one host session per test run and keeps everything written to the console. The process
 * console is redirected into a writer that both stores and forwards the text, so tests can read
 * the whole log or only what one command printed. Tests in the "world" collection run one at a
 * time, so commands and log slices do not interleave.
 */
using System;
using System.IO;
using System.Text;
using RiftHost;
using Xunit;

namespace Rift.Tests
{
    /// <summary>The one world of the test run, booted through the host's own code; output is kept for the asserts.</summary>
    public sealed class World
    {
        private static readonly object Gate = new object();
        private static World s_world;
        private readonly StringBuilder _log = new StringBuilder();

        public string ConfigPath { get; }
        public HostSession Session { get; }

        private World()
        {
            // A fresh temp folder per run keeps config files from earlier runs out of the checks.
            ConfigPath = Path.Combine(Path.GetTempPath(), "rift-tests-" + Guid.NewGuid().ToString("N"));
            // The redirect is set before Boot, so startup messages are captured too.
            System.Console.SetOut(new Tee(_log, System.Console.Out));
            Session = HostSession.Boot(ConfigPath, false);
        }

        /// <summary>
        /// The lock makes concurrent first calls boot only one session.
        /// </summary>
        public static World Get() { lock (Gate) return s_world ??= new World(); }

        /// <summary>
        /// Locks the same builder the tee appends to, so the log is never read mid-append.
        /// </summary>
        public string Log { get { lock (_log) return _log.ToString(); } }

        /// <summary>Runs typed lines and returns what they printed.</summary>
        public string Run(params string[] lines)
        {
            int start;
            // The start length is recorded so the slice holds only what these lines print.
            lock (_log) start = _log.Length;
            foreach (string line in lines) Session.Run(line);
            lock (_log) return _log.ToString(start, _log.Length - start);
        }

        private sealed class Tee : TextWriter
        {
            private readonly StringBuilder _sb;
            private readonly TextWriter _inner;
            public Tee(StringBuilder sb, TextWriter inner) { _sb = sb; _inner = inner; }
            public override Encoding Encoding => Encoding.UTF8;
            /// <summary>
            /// TextWriter routes its other Write overloads to these methods, so all console text
            /// lands in both places.
            /// </summary>
            public override void Write(char value) { lock (_sb) _sb.Append(value); _inner.Write(value); }
            public override void Write(string value) { lock (_sb) _sb.Append(value); _inner.Write(value); }
        }
    }

    [CollectionDefinition("world", DisableParallelization = true)]
    public sealed class WorldCollection { }
}
