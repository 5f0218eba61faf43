using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Jalvelin.VALRETEC.CCS.Client.Framework.DeviceManagement;
using Jalvelin.VALRETEC.CCS.Client.Modules.Infrastructure;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Joins the "Frame" collection, so xUnit hands this class the shared FrameFixture.
    /// </summary>
    [Collection("Frame")]
    public class FileTransferTests
    {
        /// <summary>
        /// States that close a file request in these tests; Transfer also stops on Completed and
        /// Disconnected, the closing states of connect and disconnect requests.
        /// </summary>
        private static readonly TransferState[] Final = { TransferState.Ended, TransferState.Error, TransferState.Failed, TransferState.Cancelled };
        private readonly FrameFixture _frame;

        public FileTransferTests(FrameFixture frame)
        {
            _frame = frame;
        }

        /// <summary>
        /// Requests as the program does and returns the states the callback saw, up to the final one.
        /// </summary>
        private static List<TransferState> Transfer(RequestType type, object arg, string command = null, string host = FrameFixture.Host)
        {
            // Callbacks run on the dispatcher while this method blocks the test thread, so states
            // cross over through a blocking collection; State is read inside the callback,
            // capturing each step rather than the object's last value.
            BlockingCollection<TransferState> states = new BlockingCollection<TransferState>();
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(host, type, command, arg, null), (a, response, token) =>
            {
                Assert.True(TestApp.Current.Dispatcher.CheckAccess());
                // Connect and disconnect requests answer with a ConnectionObject, the file
                // requests here with a FileTransferObject.
                states.Add(response is ConnectionObject ? ((ConnectionObject)response).State : ((FileTransferObject)response).State);
            }, new object()));
            List<TransferState> seen = new List<TransferState>();
            // Stops at the first closing state, so the list ends with it; e.g. a put that goes
            // well returns its states up to and including Ended.
            while (seen.Count == 0 || !Final.Concat(new[] { TransferState.Completed, TransferState.Disconnected }).Contains(seen.Last()))
            {
                // Each wait is bounded at 15 s, and the failure lists the states seen so far.
                Assert.True(states.TryTake(out TransferState state, 15000), "no final state after " + string.Join(",", seen));
                seen.Add(state);
            }
            return seen;
        }

        private static FileTransferObject File(string name, byte[] data = null)
        {
            // FileSize follows the data and is 0 when there is none, as for gets, lists and
            // deletes.
            return new FileTransferObject { Filename = name, FileData = data, FileSize = data == null ? 0 : data.Length };
        }

        [Fact]
        public void PutAndGetAFileLargerThanOneChunk()
        {
            // 200 * 1024 = 204,800 bytes; i * 7 truncated to a byte gives a pattern repeating
            // every 256 bytes, compared byte for byte after each trip.
            byte[] data = Enumerable.Range(0, 200 * 1024).Select(i => (byte)(i * 7)).ToArray();
            List<TransferState> put = Transfer(RequestType.REQUESTTYPE_FILE_PUT, File("/data/big.bin", data));
            // Connecting + 1 is the state after Connecting in the enum's order; a put must report
            // that one first.
            Assert.Equal(TransferState.Connecting + 1, put.First());
            Assert.Equal(TransferState.Ended, put.Last());
            Assert.Equal(data, System.IO.File.ReadAllBytes(_frame.Files.PathOf("/data/big.bin")));

            FileTransferObject got = File("/data/big.bin");
            // The get fills the object it was given: size, data and access right are read from got
            // afterwards.
            List<TransferState> get = Transfer(RequestType.REQUESTTYPE_FILE_GET, got);
            Assert.Equal(TransferState.Ended, get.Last());
            // Four Received reports for these 204,800 bytes: the data arrives in several blocks.
            Assert.Equal(4, get.Count(s => s == TransferState.Received));
            Assert.Equal(data.Length, got.FileSize);
            Assert.Equal(data, got.FileData);
            Assert.Equal(FileAccessRight.ReadWrite, got.AccessRight);

            // An upgrade put is checked the same way: it ends and its bytes land at its remote
            // path.
            Assert.Equal(TransferState.Ended, Transfer(RequestType.REQUESTTYPE_UPGRADE_PUT, File("/upgrade/image.bin", data)).Last());
            Assert.Equal(data, System.IO.File.ReadAllBytes(_frame.Files.PathOf("/upgrade/image.bin")));

            // A file name outside ASCII must survive the trip into the file server's folder.
            Assert.Equal(TransferState.Ended, Transfer(RequestType.REQUESTTYPE_FILE_PUT, File("/notes/grüße.txt", data)).Last());
            Assert.Equal(data, System.IO.File.ReadAllBytes(_frame.Files.PathOf("/notes/grüße.txt")));
        }

        [Fact]
        public void ListMakeFolderDeleteAndCommand()
        {
            // MDIR creates the folder on the server; a.txt is then written straight to disk,
            // outside the program.
            Assert.Equal(TransferState.Ended, Transfer(RequestType.REQUESTTYPE_FILE_MDIR, File("/list/sub")).Last());
            Assert.True(Directory.Exists(_frame.Files.PathOf("/list/sub")));
            System.IO.File.WriteAllText(_frame.Files.PathOf("/list/a.txt"), "a");

            FileTransferObject list = File("/list");
            Assert.Equal(TransferState.Ended, Transfer(RequestType.REQUESTTYPE_FILE_LIST, list).Last());
            // Each item reads as name:type, and the expected order is the folder first, then the
            // file.
            Assert.Equal(new[] { "sub:dir", "a.txt:file" }, list.RemoteItems.Select(i => i.RemoteFileName + ":" + i.RemoteFileType));

            Assert.Equal(TransferState.Ended, Transfer(RequestType.REQUESTTYPE_FILE_DEL, File("/list/a.txt")).Last());
            Assert.False(System.IO.File.Exists(_frame.Files.PathOf("/list/a.txt")));

            FileTransferObject output = null;
            // A command carries its text in the command argument and no object; the callback keeps
            // the latest response, which WaitUntil checks on the dispatcher until it reports
            // Ended.
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_COMMAND, "ls /list", null, null),
                (a, response, token) => output = (FileTransferObject)response, null));
            TestApp.WaitUntil(() => output != null && output.State == TransferState.Ended, "the command ends");
            // a.txt was deleted above, so listing the folder returns only sub, decoded from
            // FileData as UTF-8.
            Assert.Equal("sub", Encoding.UTF8.GetString(output.FileData));

            FileTransferObject echo = null;
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_COMMAND, "echo Grüße aus Köln", null, null),
                (a, response, token) => echo = (FileTransferObject)response, null));
            TestApp.WaitUntil(() => echo != null && echo.State == TransferState.Ended, "the command outside ASCII ends");
            Assert.Equal("Grüße aus Köln", Encoding.UTF8.GetString(echo.FileData));
        }

        [Fact]
        public void AKeptConnectionIsReusedAndClosedAndAConnectToNothingFails()
        {
            ConnectionObject connection = null;
            // Connects to 4518, the first port the fixture's file server was started on, and waits
            // for Completed; the ConnectionObject is then handed to the later requests.
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FTP_CONNECT, 4518),
                (a, response, token) => connection = (ConnectionObject)response, null));
            TestApp.WaitUntil(() => connection != null && connection.State == TransferState.Completed, "connected");

            System.IO.File.WriteAllText(_frame.Files.PathOf("/kept.txt"), "kept");
            FileTransferObject first = File("/kept.txt"), second = File("/kept.txt");
            // Both gets carry the same connection; the second must still end and bring the file's
            // content.
            first.Connection = second.Connection = connection;
            Assert.Equal(TransferState.Ended, Transfer(RequestType.REQUESTTYPE_FILE_GET, first).Last());
            Assert.Equal(TransferState.Ended, Transfer(RequestType.REQUESTTYPE_FILE_GET, second).Last());
            Assert.Equal("kept", Encoding.UTF8.GetString(second.FileData));
            FileTransferObject echo = null;
            // On a kept connection the command comes as a CommandObject in the object argument,
            // with the command string left null.
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_COMMAND, null, new CommandObject { Command = "echo on the kept connection", Connection = connection }, null),
                (a, response, token) => echo = (FileTransferObject)response, null));
            TestApp.WaitUntil(() => echo != null && echo.State == TransferState.Ended, "the command on the kept connection ends");
            Assert.Equal("on the kept connection", Encoding.UTF8.GetString(echo.FileData));

            // Disconnecting ends in Disconnected and leaves the connection without a socket.
            Assert.Equal(TransferState.Disconnected, Transfer(RequestType.REQUESTTYPE_FTP_DISCONNECT, connection).Last());
            Assert.Null(connection.Socket);

            // the dispatcher stays free while a refused connect waits to retry
            System.Threading.Tasks.Task<long> probe = System.Threading.Tasks.Task.Run(() =>
            {
                // The one-second sleep lets the refused connect below get under way; the probe
                // then times how long an action posted to the dispatcher waits to run.
                Thread.Sleep(1000);
                System.Diagnostics.Stopwatch watch = System.Diagnostics.Stopwatch.StartNew();
                ManualResetEventSlim ran = new ManualResetEventSlim();
                TestApp.Current.Dispatcher.BeginInvoke(new Action(ran.Set));
                // If the action never runs, the wait gives up after 10 s and that elapsed time
                // fails the check below.
                ran.Wait(10000);
                return watch.ElapsedMilliseconds;
            });
            // The fixture opens no file service on 4517, so this connect is refused and ends
            // Failed while the probe runs.
            List<TransferState> refused = Transfer(RequestType.REQUESTTYPE_FTP_CONNECT, 4517);
            Assert.Equal(TransferState.Failed, refused.Last());
            // probe.Result waits for the probe; under 500 ms means the dispatcher ran posted work
            // during the connect.
            Assert.True(probe.Result < 500, "the dispatcher was held " + probe.Result + " ms");
        }

        [Fact]
        public void AMissingFileEndsInErrorACancelledOneCancelledAndRequestsRunOneAtATime()
        {
            // A get of a path the file server does not have ends in Error.
            Assert.Equal(TransferState.Error, Transfer(RequestType.REQUESTTYPE_FILE_GET, File("/missing.bin")).Last());

            System.IO.File.WriteAllText(_frame.Files.PathOf("/cancel.txt"), "cancel");
            FileTransferObject cancelled = File("/cancel.txt");
            // The cancel event is set before the request starts, so the get ends Cancelled.
            cancelled.CancelManualEvent = new ManualResetEvent(true);
            Assert.Equal(TransferState.Cancelled, Transfer(RequestType.REQUESTTYPE_FILE_GET, cancelled).Last());

            // a request of no type is dropped, and one its caller cancels while it runs frees the queue:
            // the next one, started once a block of the cancelled one has come, runs once, beside it
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_NONE, (object)null), null, null));
            // 2 MiB, with i * 13 truncated to a byte; the next get must return all of it.
            byte[] data = Enumerable.Range(0, 2 * 1024 * 1024).Select(i => (byte)(i * 13)).ToArray();
            System.IO.File.WriteAllBytes(_frame.Files.PathOf("/cancel.bin"), data);
            object token = new object();
            FileTransferObject running = File("/cancel.bin"), next = File("/cancel.bin");
            // No callback here: the test watches running.State from its own thread, and the token
            // is what CancelRequest matches.
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_GET, running), null, token));
            DeviceManager.Instance.CancelRequest(token);
            // Waits up to 10 s for the cancelled get to have reported a block.
            Assert.True(SpinWait.SpinUntil(() => running.State == TransferState.Received, 10000), "no block of the cancelled transfer");
            List<TransferState> states = Transfer(RequestType.REQUESTTYPE_FILE_GET, next);
            Assert.Equal(TransferState.Ended, states.Last());
            // Exactly one Starting shows the next get was not started twice.
            Assert.Equal(1, states.Count(s => s == TransferState.Starting));
            Assert.Equal(data, next.FileData);

            // a transfer that cancels itself ends itself, not a request queued behind it with the
            // same (null) token: the last of three missing files queues it while the transfer runs
            FileTransferObject self = File("/cancel.txt"), behind = File("/cancel.txt");
            self.CancelManualEvent = new ManualResetEvent(true);
            FileTransferObject[] missing = { File("/missing.bin"), File("/missing.bin"), File("/missing.bin") };
            bool queued = false;
            foreach (FileTransferObject m in missing)
            {
                DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_GET, m), (x, r, t) =>
                {
                    // The callback fires for each state; queued keeps behind from being requested
                    // more than once, and only the third missing get's Error triggers it.
                    if (m == missing[2] && m.State == TransferState.Error && !queued)
                    {
                        queued = true;
                        DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_GET, behind), null, null));
                    }
                }, null));
            }
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_GET, self), null, null));
            // behind must reach Ended while self, with the same null token and an already set
            // cancel event, stays Cancelled.
            TestApp.WaitUntil(() => behind.State == TransferState.Ended, "the request behind the cancelled one ends");
            Assert.Equal(TransferState.Cancelled, self.State);

            // Callbacks append a name and state as each put moves on; the test thread copies the
            // queue once both have ended.
            ConcurrentQueue<string> order = new ConcurrentQueue<string>();
            FileTransferObject a = File("/queue/a.txt", Encoding.UTF8.GetBytes("first")), b = File("/queue/b.txt", Encoding.UTF8.GetBytes("second"));
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_PUT, a), (x, r, t) => order.Enqueue("a" + a.State), null));
            DeviceManager.Instance.Request(new RequestContext(new RequestArguments(FrameFixture.Host, RequestType.REQUESTTYPE_FILE_PUT, b), (x, r, t) => order.Enqueue("b" + b.State), null));
            TestApp.WaitUntil(() => order.Contains("bEnded"), "both puts end");
            List<string> steps = order.ToList();
            // a's Ended must come before any state of b, so the second put starts only after the
            // first ends; the failure message shows the whole sequence.
            Assert.True(steps.IndexOf("aEnded") < steps.FindIndex(s => s.StartsWith("b")), string.Join(",", steps));
        }

        [Fact]
        public void UsersAreLoadedFoundSavedAndDefaultedOnTheFrame()
        {
            HostFrameInfo.Instance.FrameUri = FrameFixture.Host;
            string usersFile = _frame.Files.PathOf("/user/users.xml");
            // Creates /user on disk so the file can be written there.
            Directory.CreateDirectory(Path.GetDirectoryName(usersFile));
            BlockingCollection<string> events = new BlockingCollection<string>();
            // Each load and save reports success or failure through these events, collected for
            // the bounded waits below.
            UserProfileManager.Instance.OnLoadUsersEvent += r => events.Add("load " + r);
            UserProfileManager.Instance.OnSaveUsersEvent += r => events.Add("save " + r);

            System.IO.File.WriteAllText(usersFile, "<Users><Group Name=\"Administrators\"><User Name=\"Alice\" Password=\"pw\" /></Group></Users>");
            UserProfileManager.Instance.LoadUsers();
            Assert.True(events.TryTake(out string loaded, 10000));
            Assert.Equal("load True", loaded);
            // The lookup ignores case: ALICE finds the user written in the XML with different
            // casing.
            UserProfile alice = UserProfileManager.Instance.GetUser("ALICE");
            Assert.Equal("pw", alice.Password);
            Assert.Equal(Jalvelin.VALRETEC.CCS.Client.Common.AppInterfaces.UserGroup.Administrators, alice.Group);

            alice.Password = "changed";
            UserProfileManager.Instance.SaveUsers();
            Assert.True(events.TryTake(out string saved, 10000));
            Assert.Equal("save True", saved);
            Assert.Contains("Password=\"changed\"", System.IO.File.ReadAllText(usersFile));

            // From an empty file, loading reports success and also saves defaults; the two events
            // may come in either order, so they are sorted before comparing.
            System.IO.File.WriteAllText(usersFile, "");
            UserProfileManager.Instance.LoadUsers();
            Assert.True(events.TryTake(out string first, 10000));
            Assert.True(events.TryTake(out string second, 10000));
            Assert.Equal(new[] { "load True", "save True" }, new[] { first, second }.OrderBy(e => e));
            // The default operator has an empty password, and the written file contains
            // Administrator and Operator.
            Assert.Equal("", UserProfileManager.Instance.GetUser("operator").Password);
            string written = System.IO.File.ReadAllText(usersFile);
            Assert.Contains("Administrator", written);
            Assert.Contains("Operator", written);

            // no file service at the frame's address
            HostFrameInfo.Instance.FrameUri = "127.0.0.2";
            UserProfileManager.Instance.LoadUsers();
            Assert.True(events.TryTake(out string unreached, 10000));
            Assert.Equal("load False", unreached);
            UserProfileManager.Instance.SaveUsers();
            Assert.True(events.TryTake(out unreached, 10000));
            Assert.Equal("save False", unreached);
            // Restores the frame address on the shared singleton for the tests that follow.
            HostFrameInfo.Instance.FrameUri = FrameFixture.Host;
        }
    }
}
