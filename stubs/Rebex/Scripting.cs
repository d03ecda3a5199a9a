// Stand-in for Rebex's terminal scripting: a shell over SSH.NET's ShellStream, read as text with the terminal's
// escape sequences stripped.
using System;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Rebex.Net;
using Renci.SshNet;

namespace Rebex.TerminalEmulation
{
    public enum AutoWrapMode
    {
        Wrap,
        NoAutoWrap
    }

    public class TerminalOptions
    {
        public AutoWrapMode AutoWrapMode { get; set; }
        public bool IgnoreSubstituteCharacter { get; set; }

        /// <summary>Without auto-wrap the terminal is made wide enough that no line wraps.</summary>
        internal uint Columns => AutoWrapMode == AutoWrapMode.NoAutoWrap ? 4096u : 80u;
    }

    public class ScriptEvent
    {
        private ScriptEvent(Regex pattern) { Pattern = pattern; }

        internal Regex Pattern { get; }

        /// <summary>The scripting's current prompt.</summary>
        public static ScriptEvent Prompt { get; } = new ScriptEvent(null);

        public static ScriptEvent FromRegex(string pattern) => new ScriptEvent(new Regex(pattern));
    }

    public class Scripting
    {
        private static readonly Regex Escapes = new Regex(@"\x1B(\[[0-?]*[ -/]*[@-~]|\][^\x07\x1B]*(\x07|\x1B\\)|[()][0-9A-Za-z]|[=>])|\r");
        private readonly ShellStream _shell;
        private readonly Decoder _decoder;
        private string _text = string.Empty;

        internal Scripting(ShellStream shell, Encoding encoding)
        {
            _shell = shell;
            _decoder = encoding.GetDecoder();
        }

        public int Timeout { get; set; } = 60000;
        public bool TrimReadUntilResponse { get; set; }
        public string Prompt { get; set; }

        public void Send(string text)
        {
            _shell.Write(text);
            _shell.Flush();
        }

        /// <summary>Sends a line and takes back its echo, so that the next read holds only the command's output.</summary>
        public void SendCommand(string command)
        {
            Send(command + "\n");
            Read(new[] { new Regex(Regex.Escape(command.TrimEnd('\n')) + "\n") }, out _);
        }

        /// <summary>The text up to and with the first event that is met.</summary>
        public string ReadUntil(params ScriptEvent[] events)
            => Read(events.Select(e => e.Pattern ?? PromptPattern()).ToArray(), out _);

        /// <summary>The text before the prompt.</summary>
        public string ReadUntilPrompt()
        {
            var text = Read(new[] { PromptPattern() }, out var match);
            text = text.Substring(0, text.Length - match.Length);
            return TrimReadUntilResponse ? text.Trim() : text;
        }

        /// <summary>Takes the last line that the shell shows after an empty command as its prompt.</summary>
        public void DetectPrompt()
        {
            WaitForQuiet();
            Send("\n");
            WaitForQuiet();
            var line = _text.Substring(_text.LastIndexOf('\n') + 1);
            if (line.Length == 0)
                throw new SshException("No prompt was detected.");
            Prompt = line;
            _text = string.Empty;
        }

        public void Close() => _shell.Dispose();

        private Regex PromptPattern() => new Regex(Regex.Escape(Prompt ?? throw new SshException("No prompt is set.")));

        private bool Fill()
        {
            if (!_shell.DataAvailable)
                return false;
            var buffer = new byte[65536];
            int length = _shell.Read(buffer, 0, buffer.Length);
            var chars = new char[_decoder.GetCharCount(buffer, 0, length)];
            _decoder.GetChars(buffer, 0, length, chars, 0);
            _text = Escapes.Replace(_text + new string(chars), string.Empty);
            return length > 0;
        }

        private void WaitForQuiet()
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            var quietSince = DateTime.UtcNow;
            while (DateTime.UtcNow < deadline && DateTime.UtcNow - quietSince < TimeSpan.FromMilliseconds(500))
            {
                if (Fill())
                    quietSince = DateTime.UtcNow;
                else
                    Thread.Sleep(20);
            }
        }

        private string Read(Regex[] patterns, out Match first)
        {
            var deadline = DateTime.UtcNow.AddMilliseconds(Timeout);
            while (true)
            {
                first = patterns.Select(p => p.Match(_text)).Where(m => m.Success).OrderBy(m => m.Index + m.Length).FirstOrDefault();
                if (first != null)
                {
                    var text = _text.Substring(0, first.Index + first.Length);
                    _text = _text.Substring(text.Length);
                    return text;
                }
                if (DateTime.UtcNow >= deadline)
                    throw new SshException("Timeout while waiting for the shell.");
                if (!Fill())
                    Thread.Sleep(20);
            }
        }
    }
}
