/*
 * Tests ClientRequest against a throwaway pipe server. Connect serves a single connection on a
 * background task, feeding each line received to a callback and writing back whatever that
 * callback returns, which may be several lines. The tests then check which answer lines the
 * requests pick out, skip or reject.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace AlveTor.Tests
{
    // The programs' side of the client's pipe, against a peer that answers each line it gets with the lines given.
    public class PipeTests : Sandbox
    {
        ClientPipe Connect(Func<string, string> answer)
        {
            // A new USERNAME is set before both sides ask ClientPipe.PipeName() for the name.
            Environment.SetEnvironmentVariable("USERNAME", "test-" + Guid.NewGuid().ToString("N"));
            var server = new NamedPipeServerStream(ClientPipe.PipeName(), PipeDirection.InOut, 1);
            Task.Run(() =>
            {
                using (server)
                {
                    server.WaitForConnection();
                    var r = new StreamReader(server, Encoding.UTF8);
                    var w = new StreamWriter(server, new UTF8Encoding(false)) { AutoFlush = true };
                    // The answer is written exactly as given, so one request can be met with
                    // several lines, or with a line cut short. The loop ends when the client
                    // closes its end.
                    for (string line; (line = r.ReadLine()) != null; ) w.Write(answer(line));
                }
            });
            var pipe = new ClientPipe();
            Assert.True(pipe.Connect(5000));
            return pipe;
        }

        [Fact]
        public void V2GivesTheAnswersArgumentsOrTheRefusalsCodeAndText()
        {
            string asked = null;
            string code, error;
            // An unrelated V2 result arrives first and must be skipped. The request line must
            // carry the id "mf" and the Json.Q-escaped path.
            using (var pipe = Connect(l => { asked = l; return "V2/OTHER_RESULT:{}\nV2/ADD_SYNC_FOLDER_RESULT:{\"id\":\"mf\",\"arguments\":{\"remotePath\":\"/Docs\"}}\n"; }))
                Assert.Equal("/Docs", Json.Str(ClientRequest.V2(pipe, "ADD_SYNC_FOLDER", "{\"localPath\":" + Json.Q("C:\\a \"b\"") + "}", 5, out code, out error), "remotePath", null));
            Assert.Equal("V2/ADD_SYNC_FOLDER:{\"id\":\"mf\",\"arguments\":{\"localPath\":\"C:\\\\a \\\"b\\\"\"}}", asked);

            // An "error" argument of "code|text" is split at the bar into the two out values, and
            // the call returns null.
            using (var pipe = Connect(l => "V2/ADD_SYNC_FOLDER_RESULT:{\"id\":\"mf\",\"arguments\":{\"error\":\"contains-sync-folder|It holds one\"}}\n"))
                Assert.Null(ClientRequest.V2(pipe, "ADD_SYNC_FOLDER", "{}", 5, out code, out error));
            Assert.Equal("contains-sync-folder", code);
            Assert.Equal("It holds one", error);

            // A result whose JSON stops short gives null and the generic not-understood text.
            using (var pipe = Connect(l => "V2/ADD_SYNC_FOLDER_RESULT:{\"arguments\":\n"))
                Assert.Null(ClientRequest.V2(pipe, "ADD_SYNC_FOLDER", "{}", 5, out code, out error));
            Assert.Equal("ALVETOR gave an answer this version doesn't understand.", error);
        }

        [Fact]
        public void WaitUntilSyncedWaitsForItsOwnPathsVerdict()
        {
            string error;
            string file = Path.Combine(Root, "a.txt");
            // A verdict for a different path and an interim SYNC status come first; only the OK
            // for the file itself ends the wait with true.
            using (var pipe = Connect(l => "STATUS:ERROR:" + file + "x\nSTATUS:SYNC:" + file + "\nSTATUS:OK:" + file + "\n"))
                Assert.True(ClientRequest.WaitUntilSynced(pipe, file, 5, out error));

            using (var pipe = Connect(l => "STATUS:ERROR:" + file + "\n"))
                Assert.False(ClientRequest.WaitUntilSynced(pipe, file, 5, out error));
            Assert.Equal("ALVETOR couldn't upload it, so it wasn't shared.", error);

            // IGNORE for a folder gets its own folder-specific explanation.
            using (var pipe = Connect(l => "STATUS:IGNORE:" + Root + "\n"))
                Assert.False(ClientRequest.WaitUntilSynced(pipe, Root, 5, out error));
            Assert.StartsWith("Something inside this folder couldn't be uploaded", error);
        }

        [Fact]
        public void OpenShareDialogExplainsTheClientsRefusals()
        {
            string error;
            // The peer inserts its verdict into the request, so "SHARE:path" comes back as
            // "SHARE:OK:path".
            using (var pipe = Connect(l => l.Replace("SHARE:", "SHARE:OK:") + "\n"))
                Assert.True(ClientRequest.OpenShareDialog(pipe, Root + "/a.txt", out error));
            using (var pipe = Connect(l => l.Replace("SHARE:", "SHARE:NOTSYNCED:") + "\n"))
                Assert.False(ClientRequest.OpenShareDialog(pipe, Root, out error));
            Assert.Equal("It hasn't finished uploading yet, so it can't be shared.", error);
            using (var pipe = Connect(l => l.Replace("SHARE:", "SHARE:CANNOTSHAREROOT:") + "\n"))
                Assert.False(ClientRequest.OpenShareDialog(pipe, Root, out error));
            Assert.Contains("top level", error);
        }
    }
}
