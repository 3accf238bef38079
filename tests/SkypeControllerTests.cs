/*
 * Runs the controller end to end through a Host form against a client that answers each command,
 * and checks replies, events and properties. Each test attaches first (or injects a refused
 * attach), and then runs every blocking command through Host.Within, so that a hang becomes a
 * TimeoutException. Events are recorded with Seen and awaited by predicate because handlers fire
 * on other threads. Notify and the hand-built Message values push raw window messages into the
 * controller's WndProc, testing notifications and message filtering without the client.
 */
namespace Jp.DrasaRa.Skype.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    using Jp.DrasaRa.Skype.Event;
    using Jp.DrasaRa.Skype.Message;
    using Xunit;

    using CallStatus = SkypeController.CallStatusType;

    /// <summary>
    /// Each job through a host form, against the Skype client stand-in of stubs/.
    /// </summary>
    public class SkypeControllerTests
    {
        /// <summary>
        /// The client stand-in's window, SKYPE_HWND of stubs/stubs.h.
        /// </summary>
        private static readonly IntPtr Client = new IntPtr(0x7FFF5C1E);

        /// <summary>
        /// RegisterWindowMessage returns the same id for the same string across the system, so the
        /// tests get the attach message id that the controller receives.
        /// </summary>
        [DllImport("user32")]
        private static extern int RegisterWindowMessage(string msg);

        /// <summary>
        /// Hands the controller a notification from the client, as WM_COPYDATA.
        /// </summary>
        private static void Notify(Host host, string text)
        {
            // The trailing NUL ends the text for a reader that treats it as a C string, and cbData
            // counts it.
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(text + "\0");
            // Allocates one block that holds three pointer-sized slots (dwData, cbData in a slot
            // padded to pointer size, lpData) and then the payload, so a single free releases
            // everything; for "USERSTATUS NA" on 64-bit, the block is 24 + 14 = 38 bytes.
            IntPtr cds = Marshal.AllocHGlobal(3 * IntPtr.Size + bytes.Length);
            Marshal.WriteIntPtr(cds, IntPtr.Zero);
            Marshal.WriteInt32(cds, IntPtr.Size, bytes.Length);
            Marshal.WriteIntPtr(cds, 2 * IntPtr.Size, cds + 3 * IntPtr.Size);
            Marshal.Copy(bytes, 0, cds + 3 * IntPtr.Size, bytes.Length);
            // 0x004A is WM_COPYDATA; wParam carries the client's window, the sender the controller
            // expects.
            Message m = Message.Create(host.Handle, 0x004A, Client, cds);
            // WndProc handles the copy synchronously, so the block can be freed as soon as it
            // returns.
            Assert.True(host.Controller.WndProc(ref m));
            Marshal.FreeHGlobal(cds);
        }

        [Fact]
        public void AttachRaisesOnAttachAndTerminateStopsTheWorker()
        {
            using (Host host = new Host())
            {
                Seen<EventArgs> attached = new Seen<EventArgs>();
                host.Controller.OnAttach += attached.Add;
                // Attach blocks until AttachStatus is Success, but OnAttach may still be pending
                // on another thread, hence the wait.
                host.Attach();
                attached.Wait(e => true);
                Assert.Equal(SkypeController.AttachStatusType.Success, host.Controller.AttachStatus);
                // The version is fetched asynchronously after attach, so the test polls until it
                // arrives.
                Host.Until(() => host.Controller.Version.ToString() == "1.2.3");

                // An attach whose client window is gone: the next send fails and throws, and the
                // worker then discovers the client again.
                Message lost = Message.Create(host.Handle,
                    RegisterWindowMessage("SkypeControlAPIAttach"), IntPtr.Zero, IntPtr.Zero);
                // An attach message with a zero lParam; the controller must still claim it.
                Assert.True(host.Controller.WndProc(ref lost));
                // xUnit's Throws<Exception> needs exactly Exception, so a TimeoutException from
                // Within would fail the test here.
                Assert.Throws<Exception>(() => Host.Within(() => host.Controller.GetSkypeVersion()));
                // The second command succeeds, which shows that the worker found the client again.
                Assert.Equal("1.2.3", Host.Within(() => host.Controller.GetSkypeVersion()).ToString());

                // Asserts that Terminate and Join finish within Limit; Dispose then repeats them
                // because Start set started.
                Host.Within(() => { host.Controller.Terminate(); host.Controller.Join(); });
            }
        }

        [Fact]
        public void VersionIsAskedByTheConstructorAndByGetSkypeVersion()
        {
            using (Host host = new Host())
            {
                host.Attach();
                Host.Until(() => host.Controller.Version.ToString() == "1.2.3");

                // Assigned inside the lambda on a pool thread; it is read only after Within has
                // returned.
                ISkypeDialog sd = null;
                SkypeController.SkypeVersion version
                    = Host.Within(() => host.Controller.GetSkypeVersion(out sd));
                Assert.Equal(1u, version.MajorVersion);
                // The property names are checked as spelled.
                Assert.Equal(2u, version.MinarVersion);
                Assert.Equal(3u, version.BulidVersion);
                Assert.Equal("GET SKYPEVERSION", sd.Request.CommandString);
                Assert.EndsWith(" SKYPEVERSION 1.2.3", sd.Response.ResponseString);
            }
        }

        [Fact]
        public void FocusAndMinimizeRaiseTheirEvents()
        {
            using (Host host = new Host())
            {
                Seen<SkypeDialogEventArgs> focused = new Seen<SkypeDialogEventArgs>();
                Seen<SkypeDialogEventArgs> minimized = new Seen<SkypeDialogEventArgs>();
                host.Controller.OnFocus += focused.Add;
                host.Controller.OnMinimize += minimized.Add;
                // Each event gets a second, empty subscriber, so the recorded handler must still
                // run when several are attached.
                host.Controller.OnFocus += delegate { };
                host.Controller.OnMinimize += delegate { };
                host.Attach();

                ISkypeDialog sd = null;
                Host.Within(() => host.Controller.Focus(out sd));
                // The event carries the same dialog object that Focus returned through out.
                Assert.Same(sd, focused.Wait(e => true).Dialog);
                // The reply starts with "#" and the dialog ID in hex; an ID of 26 gives "#1A
                // FOCUS".
                Assert.Equal("#" + sd.ID.ToString("X") + " FOCUS", sd.Response.ResponseString);

                Host.Within(() => host.Controller.Minimize(out sd));
                Assert.Same(sd, minimized.Wait(e => true).Dialog);
                Assert.EndsWith(" MINIMIZE", sd.Response.ResponseString);
            }
        }

        [Fact]
        public void CallIsPlacedPickedUpHeldResumedAndHungUp()
        {
            using (Host host = new Host())
            {
                Seen<SkypeCallEventArgs> calls = new Seen<SkypeCallEventArgs>();
                host.Controller.OnCall += calls.Add;
                host.Controller.OnCall += delegate { };
                host.Attach();

                ISkypeDialog sd = null;
                Host.Within(() => host.Controller.Call(out sd, "alice"));
                Assert.Equal("CALL alice", sd.Request.CommandString);
                // The call id is learned from the first Routing event and used to filter every
                // later event.
                int id = calls.Wait(e => e.CallStatus == CallStatus.Routing).CallID;
                // The reply to CALL is the call's first status line.
                Assert.EndsWith(" CALL " + id + " STATUS ROUTING", sd.Response.ResponseString);
                calls.Wait(e => e.CallID == id && e.CallStatus == CallStatus.Ringing);
                // While the call rings, CurrentCallID names it.
                Assert.Equal(id, host.Controller.CurrentCallID);

                Host.Within(() => host.Controller.Pickup());
                calls.Wait(e => e.CallID == id && e.CallStatus == CallStatus.InProgress);
                Host.Within(() => host.Controller.HoldCall());
                calls.Wait(e => e.CallID == id && e.CallStatus == CallStatus.OnHold);
                // ResumeCall is checked through its reply, which reports the state INPROGRESS.
                Host.Within(() => host.Controller.ResumeCall(out sd));
                Assert.EndsWith(" CALL " + id + " STATUS INPROGRESS", sd.Response.ResponseString);

                Host.Within(() => host.Controller.SendDTMF(out sd, '#'));
                Assert.EndsWith(" CALL " + id + " DTMF #", sd.Response.ResponseString);

                Host.Within(() => host.Controller.Hangup());
                calls.Wait(e => e.CallID == id && e.CallStatus == CallStatus.Finished);
            }
        }

        [Fact]
        public void MuteIsSetAndRead()
        {
            using (Host host = new Host())
            {
                host.Attach();
                // Round trip: each SetMute must be visible to the next GetMute.
                Host.Within(() => host.Controller.SetMute(true));
                Assert.True(Host.Within(() => host.Controller.GetMute()));
                Host.Within(() => host.Controller.SetMute(false));
                Assert.False(Host.Within(() => host.Controller.GetMute()));
            }
        }

        [Fact]
        public void KeysAndControlKeysAreSent()
        {
            using (Host host = new Host())
            {
                host.Attach();
                ISkypeDialog sd = null;
                // A digit key is sent as BTN_RELEASED with the digit.
                Host.Within(() => host.Controller.SendKey(out sd, '7'));
                Assert.EndsWith(" BTN_RELEASED 7", sd.Response.ResponseString);

                // HookOff and HookOn map to HOOK OFF and HOOK ON, while Down maps to a released
                // button named DOWN.
                Host.Within(() => host.Controller.SendControlKey(out sd, SkypeController.KeyCodeType.HookOff));
                Assert.EndsWith(" HOOK OFF", sd.Response.ResponseString);
                Host.Within(() => host.Controller.SendControlKey(out sd, SkypeController.KeyCodeType.HookOn));
                Assert.EndsWith(" HOOK ON", sd.Response.ResponseString);
                Host.Within(() => host.Controller.SendControlKey(out sd, SkypeController.KeyCodeType.Down));
                Assert.EndsWith(" BTN_RELEASED DOWN", sd.Response.ResponseString);
            }
        }

        [Fact]
        public void ProtocolIsSet()
        {
            using (Host host = new Host())
            {
                host.Attach();
                ISkypeDialog sd = null;
                Host.Within(() => host.Controller.SetProtocol(out sd, "5"));
                Assert.Equal("PROTOCOL 5", sd.Request.CommandString);
                Assert.EndsWith(" PROTOCOL 5", sd.Response.ResponseString);
            }
        }

        [Fact]
        public void BeginAndEndGetSkypeVersion()
        {
            using (Host host = new Host())
            {
                host.Attach();
                // No callback or state; the test waits on the handle itself before calling End,
                // which yields the result.
                IAsyncResult result = host.Controller.BeginGetSkypeVersion(null, null);
                Assert.True(result.AsyncWaitHandle.WaitOne(Host.Limit));
                Assert.Equal("1.2.3", host.Controller.EndGetSkypeVersion(result).ToString());
            }
        }

        [Fact]
        public void StatusNotificationsRaiseTheirEvents()
        {
            using (Host host = new Host())
            {
                Seen<SkypeConnEventArgs> conn = new Seen<SkypeConnEventArgs>();
                Seen<SkypeUserEventArgs> user = new Seen<SkypeUserEventArgs>();
                Seen<EventArgs> protocol = new Seen<EventArgs>();
                host.Controller.OnConnStatus += conn.Add;
                host.Controller.OnUserStatus += user.Add;
                host.Controller.OnProtocol += protocol.Add;
                host.Controller.OnConnStatus += delegate { };
                host.Controller.OnUserStatus += delegate { };
                host.Controller.OnProtocol += delegate { };
                host.Attach();

                // Attaching alone makes the client send connection, user and protocol
                // notifications.
                conn.Wait(e => e.ConnStatus == SkypeController.ConnStatusType.OnLine);
                user.Wait(e => e.UserStatus == SkypeController.UserStatusType.OnLine);
                protocol.Wait(e => true);
                // The properties hold the last values received.
                Assert.Equal(SkypeController.ConnStatusType.OnLine, host.Controller.ConnStatus);
                Assert.Equal(SkypeController.UserStatusType.OnLine, host.Controller.UserStatus);

                // An injected notification must be parsed and mapped to the NA enum value.
                Notify(host, "USERSTATUS NA");
                user.Wait(e => e.UserStatus == SkypeController.UserStatusType.NA);
            }
        }

        [Fact]
        public void InstallAndProcessChecks()
        {
            const string key = @"Software\Skype\Phone";
            using (Microsoft.Win32.RegistryKey phone
                = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(key))
            {
                // The registry value is what IsSkypeInstalled and SkypeInstallPath read back.
                phone.SetValue("SkypePath", @"C:\Skype\Skype.exe");
            }
            Assert.True(SkypeController.IsSkypeInstalled);
            Assert.Equal(@"C:\Skype\Skype.exe", SkypeController.SkypeInstallPath);

            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key);
            Assert.False(SkypeController.IsSkypeInstalled);
            // With the key gone, reading the path throws instead of returning null.
            Assert.Throws<Exception>(() => SkypeController.SkypeInstallPath);

            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            string skype = Path.Combine(folder, "Skype");
            Directory.CreateDirectory(folder);
            // Gives a process whose image is named Skype, which the process check should see.
            File.Copy("/bin/sleep", skype);
            using (Process process = Process.Start(skype, "30"))
            {
                try
                {
                    // Polled, since the new process may not show up at once.
                    Host.Until(() => SkypeController.IsSkypeProcessRunning);
                }
                finally
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            // WaitForExit makes sure the process is gone before checking again.
            Assert.False(SkypeController.IsSkypeProcessRunning);
            Directory.Delete(folder, true);
        }

        [Fact]
        public void ErrorRepliesThrow()
        {
            using (Host host = new Host())
            {
                Seen<SkypeCallEventArgs> calls = new Seen<SkypeCallEventArgs>();
                host.Controller.OnCall += calls.Add;
                host.Attach();
                // An empty contact makes the client reply with an error, which the call turns into
                // an exception.
                Assert.Throws<Exception>(() => Host.Within(() => host.Controller.Call("")));

                Host.Within(() => host.Controller.Call("bob"));
                calls.Wait(e => e.CallStatus == CallStatus.Ringing);
                // The test requires this DTMF on a ringing call to throw, unlike the accepted DTMF
                // sent during an in-progress call.
                Assert.Throws<Exception>(() => Host.Within(() => host.Controller.SendDTMF('1')));
            }
        }

        [Fact]
        public void RefusedAttachMakesEveryCommandThrow()
        {
            using (Host host = new Host())
            {
                SkypeController c = host.Controller;
                Message refused = Message.Create(host.Handle,
                    RegisterWindowMessage("SkypeControlAPIAttach"), IntPtr.Zero,
                    new IntPtr((int)SkypeController.AttachStatusType.Refused));
                // The refused status is injected before Start, so the worker starts already
                // refused.
                Assert.True(c.WndProc(ref refused));
                Assert.Equal(SkypeController.AttachStatusType.Refused, c.AttachStatus);
                host.Start();

                Action[] commands =
                {
                    c.Focus, c.Minimize, () => c.GetSkypeVersion(), () => c.Call("alice"),
                    c.Pickup, c.Hangup, () => c.GetMute(), () => c.SetMute(true), c.HoldCall,
                    c.ResumeCall, () => c.SendDTMF('1'), () => c.SendKey('1'),
                    () => c.SendControlKey(SkypeController.KeyCodeType.Up),
                    () => c.SetProtocol("5"),
                };
                foreach (Action command in commands)
                {
                    // Each command must throw Exception within Limit; blocking would surface as
                    // TimeoutException and fail the exact-type match.
                    Assert.Throws<Exception>(() => Host.Within(command));
                }
            }
        }

        [Fact]
        public void WndProcLeavesOtherMessagesToTheHost()
        {
            using (Host host = new Host())
            {
                // 0x0400 is WM_USER, which the controller does not claim.
                Message ordinary = Message.Create(host.Handle, 0x0400, IntPtr.Zero, IntPtr.Zero);
                Assert.False(host.Controller.WndProc(ref ordinary));
                // A WM_COPYDATA whose wParam is not the client's window is left to the host.
                Message foreign = Message.Create(host.Handle, 0x004A, new IntPtr(1), IntPtr.Zero);
                Assert.False(host.Controller.WndProc(ref foreign));
            }
        }
    }
}
