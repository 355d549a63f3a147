using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;

namespace AlveTor
{
    internal sealed class ClientPipe : IDisposable
    {
        private NamedPipeClientStream _pipe;
        private StreamWriter _w;
        private StreamReader _r;

        public static string PipeName()
        {
            // Per account.
            return "alvetor-" + Environment.GetEnvironmentVariable("USERNAME");
        }

        // Connect() reports whether it reached ALVETOR within the timeout.
        public bool Connect(int timeoutMs)
        {
            try
            {
                _pipe = new NamedPipeClientStream(".", PipeName(), PipeDirection.InOut);
                _pipe.Connect(timeoutMs);
                // No byte order mark, so the first line read at the other end does not begin with
                // one.
                UTF8Encoding utf8 = new UTF8Encoding(false);
                _w = new StreamWriter(_pipe, utf8);
                // Every request goes out at once; without this Send could stay in the buffer while
                // WaitFor waits for its answer.
                _w.AutoFlush = true;
                _r = new StreamReader(_pipe, utf8);
                return true;
            }
            catch (TimeoutException) { Dispose(); return false; }
            catch (IOException) { Dispose(); return false; }
            catch (UnauthorizedAccessException) { Dispose(); return false; }
        }

        /// <summary>
        /// Whether the pipe stopped answering because ALVETOR went away, or only because waiting ran out.
        /// </summary>
        public bool Closed { get; private set; }

        public void Send(string line)
        {
            // The app reads ReadLine repeatedly, so the pipe may legitimately carry more than one line.
            _w.Write(line + "\n");
        }

        /// <summary>
        /// Reads lines off the pipe until one starts with the given prefix, or gives up after the timeout.
        /// Other lines are ignored, so the server can say what it likes in between.
        /// </summary>
        public string WaitFor(string prefix, int seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            // One deadline for the whole wait, so lines that are skipped never extend it.
            while (DateTime.UtcNow < until)
            {
                string line = ReadLineBefore(until);
                // Null means the deadline passed or the pipe closed; the loop ends either way.
                if (line == null) return null;
                if (line.StartsWith(prefix, StringComparison.Ordinal)) return line.Substring(prefix.Length);
            }
            return null;
        }

        /// <summary>
        /// Waits for one line, but never past the given instant. StreamReader.ReadLine cannot be interrupted, so the
        /// wait happens on its own thread; when it runs out what it was waiting for is simply abandoned.
        /// </summary>
        private string ReadLineBefore(DateTime until)
        {
            double ms = (until - DateTime.UtcNow).TotalMilliseconds;
            if (ms <= 0) return null;
            // A read abandoned on timeout keeps running and can take the next line, so after a
            // timeout this pipe's later answers are not dependable.
            Task<string> read = Task.Factory.StartNew(delegate
            {
                try
                {
                    string line = _r.ReadLine();
                    if (line == null) Closed = true;    // ALVETOR closed the pipe; it will never answer this
                    return line;
                }
                catch (IOException) { Closed = true; return null; }
                catch (ObjectDisposedException) { Closed = true; return null; }
            });
            // Clamped because Wait takes an int; the deadline computed above stays under it for
            // ordinary timeouts.
            if (!read.Wait((int)Math.Min(ms, int.MaxValue))) { Common.Log(LogFile, "pipe read timed out - the client stopped answering"); return null; }
            return read.Result;
        }

        private const string LogFile = "pipe.log";

        // Like WaitFor, but the caller says which lines it is waiting for and what to make of them.
        public string WaitWhile(Func<string, string> match, int seconds)
        {
            DateTime until = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < until)
            {
                string line = ReadLineBefore(until);
                if (line == null) return null;
                string answer = match(line);
                if (answer != null) return answer;
            }
            return null;
        }

        public void Dispose()
        {
            try { if (_w != null) _w.Dispose(); } catch { }
            try { if (_r != null) _r.Dispose(); } catch { }
            try { if (_pipe != null) _pipe.Dispose(); } catch { }
            _w = null; _r = null; _pipe = null;
        }
    }

    internal static class ClientRequest
    {
        private const string LogFile = "pipe.log";

        /// <summary>
        /// Sends one V2 request and waits for the answer to it. Returns the arguments of the answer, or null with
        /// the reason (in "code|Detail" form where there is one).
        /// </summary>
        public static Dictionary<string, object> V2(ClientPipe pipe, string command,
            string jsonArguments, int seconds, out string code, out string error)
        {
            code = null; error = null;
            // The id is always "mf"; the answer is matched by command name, not by id.
            pipe.Send("V2/" + command + ":{\"id\":\"mf\",\"arguments\":" + jsonArguments + "}");
            string answer = pipe.WaitFor("V2/" + command + "_RESULT:", seconds);
            if (answer == null) { error = "ALVETOR didn't answer. Make sure ALVETOR is running, then try again."; return null; }
            Dictionary<string, object> whole = Json.Parse(answer) as Dictionary<string, object>;
            Dictionary<string, object> arguments = Json.Obj(whole, "arguments");
            if (arguments == null) { error = "ALVETOR gave an answer this version doesn't understand."; return null; }
            string refusal = Json.Str(arguments, "error", null);
            if (refusal == null) return arguments;
            int bar = refusal.IndexOf('|');
            // A code with nothing before the bar, or no bar at all, fills code and error with the
            // whole text; "denied|No access" gives code "denied" and error "No access".
            code = bar > 0 ? refusal.Substring(0, bar) : refusal;
            error = bar > 0 ? refusal.Substring(bar + 1) : refusal;
            Common.Log(LogFile, command + " refused: " + code + " (" + error + ")");
            return null;
        }

        /// <summary>
        /// Waits for ALVETOR to report the state of <paramref name="localPath"/>: a STATUS line for that exact path
        /// saying OK, ERROR or IGNORE.
        /// </summary>
        public static bool WaitUntilSynced(ClientPipe pipe, string localPath, int seconds, out string error)
        {
            error = null;
            // The same trimming is used on the reported path, so "C:\Sync\a\" and "C:\Sync\a"
            // count as the same.
            string want = localPath.TrimEnd('\\');
            pipe.Send("RETRIEVE_FILE_STATUS:" + want);
            string status = pipe.WaitWhile(delegate(string line)
            {
                if (!line.StartsWith("STATUS:", StringComparison.Ordinal)) return null;
                // Searches from 7, just after "STATUS:", so the verdict is the text between the
                // two colons.
                int colon = line.IndexOf(':', 7);
                if (colon < 0) return null;
                string verdict = line.Substring(7, colon - 7);
                string reported = line.Substring(colon + 1).TrimEnd('\\');
                // STATUS lines about other paths are skipped, since the client may report several
                // while this waits.
                if (!reported.Equals(want, StringComparison.OrdinalIgnoreCase)) return null;
                if (verdict.StartsWith("OK", StringComparison.Ordinal)) return "OK";
                if (verdict.StartsWith("ERROR", StringComparison.Ordinal)) return "ERROR";
                if (verdict.StartsWith("IGNORE", StringComparison.Ordinal)) return "IGNORE";
                return null;
            }, seconds);
            if (status == "OK") return true;
            if (status == "ERROR") { error = "ALVETOR couldn't upload it, so it wasn't shared."; return false; }
            if (status == "IGNORE")
            {
                error = Directory.Exists(want)
                    ? "Something inside this folder couldn't be uploaded, so the folder wasn't shared yet.\n\nOpen ALVETOR to see which item has a problem; share the folder once it is fixed."
                    : "ALVETOR didn't upload this file (it is excluded from syncing, or it has a problem), so it wasn't shared.\n\nOpen ALVETOR to see why.";
                return false;
            }
            // Nothing came back. Say so plainly when it is because ALVETOR went away.
            error = pipe.Closed
                ? "ALVETOR closed before the upload finished, so it wasn't shared."
                : "It's still uploading.";
            return false;
        }

        /// <summary>
        /// Asks ALVETOR to open its own share window for something this PC already uploaded. Returns false, with a
        /// reason, when ALVETOR doesn't answer or refuses.
        /// </summary>
        public static bool OpenShareDialog(ClientPipe pipe, string localPath, out string error)
        {
            error = null;
            string want = localPath.TrimEnd('\\');
            pipe.Send("SHARE:" + want);
            string answer = pipe.WaitWhile(delegate(string line)
            {
                if (!line.StartsWith("SHARE:", StringComparison.Ordinal)) return null;
                string reply = line.Substring(6);
                int colon = reply.IndexOf(':');
                // Only the word before the second colon counts; the path after it is not checked.
                return colon < 0 ? null : reply.Substring(0, colon);
            }, 20);
            if (answer == null) { error = "ALVETOR didn't open the sharing window. You can share it from the ALVETOR folder instead: right-click the file and choose Share options."; return false; }
            switch (answer)
            {
                case "OK": return true;
                case "NOTSYNCED": error = "It hasn't finished uploading yet, so it can't be shared."; return false;
                case "NOTCONNECTED": error = "ALVETOR isn't connected to the server right now, so it can't be shared."; return false;
                case "CANNOTSHAREROOT": error = "The top level of your ALVETOR folder can't be shared. Share a folder inside it."; return false;
                default: error = "This item can't be shared."; return false;
            }
        }
    }
}
