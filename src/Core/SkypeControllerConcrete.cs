/*
 * Drives a client through the Skype desktop API using Windows messages. The constructor registers
 * the attach and discover message numbers. A worker thread started by Start broadcasts discover
 * until an attach reply arrives, then sends queued commands one per pass as UTF-8 WM_COPYDATA
 * strings prefixed with a hexadecimal "#id". Each public command builds a SkypeDialogConcrete with
 * a fresh ID, queues it and waits, and its Begin/End pair runs that same method through a
 * delegate's BeginInvoke. WndProc records attach replies and matches "#id" replies against the
 * response dictionary to complete the waiting dialog. The command queue, the response dictionary,
 * the attach status and handle, and the attach event are shared between caller threads, the worker
 * thread and WndProc, and each collection is guarded by a lock on itself.
 */
namespace Jp.DrasaRa.Skype.Core
{
    using System;
    using System.Collections.Generic;
    using System.Text;
    using System.Windows.Forms;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Jp.DrasaRa.Skype.Message;

    /// <summary>
    /// Only the worker thread reads the command queue, so no queued command is sent before Start
    /// has been called.
    /// </summary>
    internal class SkypeControllerConcrete : SkypeController
    {
        #region Programming Interface Method

        /// <summary>
        /// The given handle is sent as wParam with every discover broadcast and every WM_COPYDATA.
        /// The worker thread is only created here and does not run until Start.
        /// </summary>
        internal SkypeControllerConcrete(IntPtr hWnd)
            : base()
        {
            attachStatus = AttachStatusType.None;

            mainWindowHandle = hWnd;
            // RegisterWindowMessage gives the same number to every process that registers the same
            // string. WndProc can therefore recognise the attach reply by comparing m.Msg with
            // this value. A result of 0 means the registration failed.
            skypeControlAPIAttach
                = SkypeControllerConcrete.RegisterWindowMessage("SkypeControlAPIAttach");
            skypeControlAPIDiscover
                = SkypeControllerConcrete.RegisterWindowMessage("SkypeControlAPIDiscover");

            // Each delegate wraps the out-parameter overload of one command. The Begin methods use
            // it to run that blocking overload on a thread-pool thread through BeginInvoke, and
            // the End methods collect the dialog and any result through EndInvoke.
            focusMethod = new SkypeProcedure(Focus);
            this.minimizeMethod = new SkypeProcedure(Minimize);
            this.getSkypeVersion = new SkypeFunctionForSkypeVersion(GetSkypeVersion);
            this.callMethod = new SkypeProcedureForString(Call);
            this.pickupMethod = new SkypeProcedure(Pickup);
            this.hangupMethod = new SkypeProcedure(Hangup);
            this.getMute = new SkypeFunctionForBool(GetMute);
            this.setMute = new SkypeProcedureForBool(SetMute);
            this.holdCall = new SkypeProcedure(HoldCall);
            this.resumeCall = new SkypeProcedure(ResumeCall);
            this.sendDTMF = new SkypeProcedureForChar(SendDTMF);
            this.sendKey = new SkypeProcedureForChar(SendKey);
            this.sendControlKey = new SkypeProcedureForKeyCode(SendControlKey);
            this.setProtocol = new SkypeProcedureForString(SetProtocol);

            this.thread = new Thread(new ThreadStart(Run));
            // Queues a version request at once on a pool thread. That call enqueues its dialog and
            // then waits, so the request is only sent after Start and an attach reply. No callback
            // is given and the IAsyncResult is not kept; the parsed version is stored in version
            // by GetSkypeVersion.
            this.BeginGetSkypeVersion(null, null);
        }

        /// <summary>
        /// Skype にコマンドを送信します。
        /// 送信に失敗すると false を返します
        /// </summary>
        /// <param name="message">送信するメッセージ</param>
        private bool SendCommand(string message)
        {
            // dwData stays zero; only the byte payload carries the command.
            COPYDATASTRUCT cds = new COPYDATASTRUCT();
            cds.dwData = IntPtr.Zero;

            // The text goes out as UTF-8 with one terminating zero byte, so the allocation and
            // cbData are one byte longer than the encoded text. Example: "#1A FOCUS" encodes to 9
            // bytes, so 10 bytes are allocated, the byte at offset 9 is written as 0, and cbData
            // is 10.
            byte[] sendMessage = System.Text.Encoding.UTF8.GetBytes(message);
            cds.lpData = Marshal.AllocHGlobal(sendMessage.Length + 1);

            Marshal.Copy(sendMessage, 0, cds.lpData, sendMessage.Length);
            Marshal.WriteByte(cds.lpData, sendMessage.Length, 0);
            cds.cbData = sendMessage.Length + 1;


            // SendMessage does not return until the receiver has handled the message, so the
            // buffer can be freed right after. By WM_COPYDATA convention, wParam carries the
            // sending window's handle. The target handle may be zero after a Refused attach or an
            // earlier failed send.
            int result = SkypeControllerConcrete.SendMessageCds(
                    skypeAPIWindowHandle,
                    WM_COPYDATA,
                    mainWindowHandle,
                    ref cds);
            // A result of 0 clears the API handle. After an attach of Success, the status and the
            // attach event are reset too, so the worker discovers the client again and a new
            // Success attach reply supplies a handle again.
            if (result == 0)
            {
                // Skype が起動していないと思われます
                skypeAPIWindowHandle = IntPtr.Zero;
                if (this.attachStatus == AttachStatusType.Success)
                {
                    this.attachStatus = AttachStatusType.None;
                    this.attachWaitEvent.Reset();
                }
                // Both exits free the buffer. Any new exit placed between AllocHGlobal and here
                // must also free it, because nothing else releases it.
                Marshal.FreeHGlobal(cds.lpData);
                return false;
            }

            Marshal.FreeHGlobal(cds.lpData);
            return true;
        }

        /// <summary>
        /// スレッドを開始します
        /// </summary>
        public override void Start()
        {
            // Thread.Start throws ThreadStateException on a second call, and the same Thread
            // object is kept, so the loop cannot be restarted after it ends.
            this.thread.Start();
        }

        /// <summary>
        /// スレッドの終わりを待ちます
        /// </summary>
        public override void Join()
        {
            // Returns once Run leaves its loop, which only happens after Terminate. Calling Join
            // without Terminate blocks for as long as the loop keeps running.
            this.thread.Join();
        }

        public override void Terminate()
        {
            // The worker checks the flag at the top of its loop and inside the discover wait. It
            // stops within about one pass, after sending at most one more queued command.
            this.terminate = true;
        }
        #endregion
        #region Local Method
        /// <summary>
        /// スレッド内でのメソッド。
        /// コマンドの送受信をすべて処理する
        /// </summary>
        private void Run()
        {
            // Clears any earlier Set, so commands are held until an attach reply arrives while
            // this loop is running.
            this.attachWaitEvent.Reset();
            while (this.terminate == false)
            {
                // Each pass waits up to 100 ms for the attach event; the wait ends early only when
                // an attach reply of Success or Refused sets it. Only a failed send after Success
                // resets it, so until then this wait returns at once on every later pass.
                while (this.attachWaitEvent.WaitOne(100, true) == false)
                {
                    // 定期的にSkype API に接続を試みる
                    if (this.attachStatus == AttachStatusType.None
                        || this.attachStatus == AttachStatusType.ApiAvailable)
                    {
                        // 0xffff is HWND_BROADCAST, so every top-level window receives the
                        // discover message, with this window's handle as wParam. Broadcasting
                        // stops under PendingAuthorization, NotAvailable, Success or Refused. It
                        // resumes only when a later reply reports ApiAvailable, or a failed send
                        // after Success sets None.
                        SendMessage(new IntPtr(0xffff), this.skypeControlAPIDiscover, mainWindowHandle, IntPtr.Zero);
                    }

                    // Without this check, a Terminate during the wait would not end the inner loop
                    // until an attach reply set the event.
                    if (this.terminate)
                    {
                        break;
                    }
                }

                // Only one command is taken per pass, and each pass ends with a 100 ms sleep.
                // Queued commands therefore go out in FIFO order at about ten per second at most.
                if (this.commandCollections.Count > 0)
                {
                    SkypeDialogConcrete command = null;
                    lock (this.commandCollections)
                    {
                        // The queue is shared with AddCommand, which runs on caller threads, so it
                        // is only touched under its own lock.
                        command = this.commandCollections.Dequeue();
                    }
                    // アドレス(#id) を追加する
                    StringBuilder message = new StringBuilder();
                    // An ID of 0 marks a command sent without the "#id " prefix. Its reply
                    // carries no address, so it is never matched to a waiter.
                    // Example: ID 26 gives "#1A FOCUS".
                    if (command.Request.ID != 0)
                    {
                        message.Append("#");
                        message.Append(command.Request.ID.ToString("X"));
                        message.Append(" ");
                    }
                    message.Append(command.Request.CommandString);
                    string commandString = message.ToString();

                    // The dialog is registered before the send, and the send runs outside the
                    // lock that WndProc takes, so a reply handled on the window thread finds the
                    // entry even while the send is still in progress.
                    lock (this.responseCollections)
                    {
                        // The key is command.ID while the prefix used command.Request.ID. WndProc
                        // finds the dialog only when the address in the reply equals this key.
                        if (command.ID != 0)
                        {
                            this.responseCollections.Add(command.ID, command);
                        }
                    }
                    // On a failed send the entry is removed and the waiter is released with
                    // Result false and no Response set, which Wait reports as an error.
                    if (SendCommand(commandString) == false)
                    {
                        lock (this.responseCollections)
                        {
                            this.responseCollections.Remove(command.ID);
                        }
                        command.Request.Result = false;
                        command.FireOnResponse();
                    }
                }
                // The sleep also runs when nothing was queued, so an idle worker wakes every 100
                // ms on top of its event wait.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 複合化されたメッセージを受け取ります
        /// </summary>
        public override bool WndProc(ref Message m)
        {
            // Returns true when it handled the message: either a WM_COPYDATA from the attached API
            // window or the registered attach message. Anything else returns false and is left to
            // the caller.
            switch (m.Msg)
            {
                case WM_COPYDATA:
                    // Copy data whose wParam is not the stored API handle falls through and
                    // returns false.
                    if (m.WParam == this.skypeAPIWindowHandle)
                    {
                        COPYDATASTRUCT cds
                            = (COPYDATASTRUCT)Marshal.PtrToStructure(
                                m.LParam,
                                typeof(COPYDATASTRUCT));
                        // cbData counts the terminating zero byte as well, so it is trimmed from
                        // the decoded string before the words are matched.
                        byte[] responseMessage = new byte[cds.cbData];
                        Marshal.Copy(cds.lpData, responseMessage, 0, cds.cbData);

                        string message
                            = System.Text.Encoding.UTF8.GetString(responseMessage).TrimEnd('\0');

                        // m.Result becomes the return value of the sender's SendMessage, so the
                        // API window receives a nonzero acknowledgement.
                        m.Result = new IntPtr(0x1);
                        // Every message from the API window reaches FireOnProtocol, including
                        // notifications that carry no "#id" prefix and therefore complete no
                        // dialog.
                        FireOnProtocol(message);

                        // # で始まっていたら、スレッドが指定したレスポンスです
                        if (message.StartsWith("#"))
                        {
                            // アドレス番号を確認する
                            int pos = message.IndexOf(" ");
                            // The address is the text between "#" and the first space, parsed as
                            // hexadecimal. Example: "#2F MUTE OFF" gives pos 3, then Substring(1,
                            // 2) = "2F", then address 47. A "#" reply without a space gives pos
                            // -1, and Substring throws.
                            string addrs = message.Substring(1, pos - 1);
                            UInt64 address = Convert.ToUInt64(addrs, 16);

                            lock (this.responseCollections)
                            {
                                // The dialog is removed as it is completed, so each address is
                                // answered once. FireOnResponse runs while the dictionary lock is
                                // still held.
                                SkypeDialogConcrete command
                                    = this.responseCollections[address];
                                this.responseCollections.Remove(address);

                                // The whole reply text, prefix included, becomes the response
                                // string; GetSkypeVersion and GetMute parse it in that form.
                                command.Response
                                    = new SkypeResponseConcrete(
                                        address,
                                        message,
                                        true);
                                command.FireOnResponse();
                            }

                        }
                        return true;
                    }
                    break;
                default:
                    if (m.Msg == this.skypeControlAPIAttach)
                    {
                        // The attach message carries its status in lParam and, on Success, the API
                        // window handle in wParam. Any value is cast as is and stored.
                        AttachStatusType resultAttachStatus
                            = (AttachStatusType)((int)m.LParam);

                        // 結果 (LPARAM) が success だった場合は、
                        // WPARAM に Skype API ウィンドウのハンドルが入ってくる。
                        switch (resultAttachStatus)
                        {
                            case AttachStatusType.Success:
                                // Setting the event releases Run's wait, so queued commands start
                                // going to this handle.
                                skypeAPIWindowHandle = m.WParam;
                                this.attachWaitEvent.Set();
                                break;
                            case AttachStatusType.Refused:
                                // Refused also releases the wait, with a zero handle, so queued
                                // commands are no longer held back. From now on every public
                                // command throws at its Refused check.
                                skypeAPIWindowHandle = IntPtr.Zero;
                                this.attachWaitEvent.Set();
                                break;
                            // These statuses change neither the handle nor the event. The stored
                            // status alone decides whether Run keeps broadcasting discover.
                            case AttachStatusType.PendingAuthorization:
                                break;
                            case AttachStatusType.NotAvailable:
                                break;
                            case AttachStatusType.ApiAvailable:
                                break;
                        }
                        // The status is stored after the event is set. FireOnAttach then reports
                        // every status, including those with no branch above.
                        this.attachStatus = resultAttachStatus;
                        m.Result = new IntPtr(0x1);

                        FireOnAttach(resultAttachStatus);
                        return true;
                    }
                    break;
            }
            return false;
        }

        #endregion

        #region Local Structure
        /// <summary>
        /// Sequential layout keeps the field order of the Win32 COPYDATASTRUCT: a pointer-sized
        /// dwData, a 32-bit cbData and a pointer lpData. SendMessageCds and Marshal.PtrToStructure
        /// in WndProc both rely on this order.
        /// </summary>
        [StructLayoutAttribute(LayoutKind.Sequential)]
        private struct COPYDATASTRUCT
        {
            public IntPtr dwData;
            public int cbData;
            public IntPtr lpData;
        }
        #endregion

        #region SkypeController method Implement
        /// <summary>
        /// Every blocking command has this shape: throw if the last attach status is Refused, build
        /// a dialog with the next counter value, queue it, then wait on the calling thread. Any
        /// other status, including None before attach, lets the command be queued and held until
        /// the attach event is set.
        /// </summary>
        public override void Focus(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // #00x FOCUS
            SkypeDialogConcrete command
                = new SkypeDialogConcrete((ulong)Interlocked.Increment(ref APICounter), "FOCUS");
            sd = command;
            // The handler is attached before the dialog is queued, so it is in place before any
            // reply can complete the dialog.
            command.OnResponse += new SkypeDialogEventHandler(FireOnFocus);
            this.AddCommand(command);
            command.Wait();
        }

        /// <summary>
        /// Discards the dialog and keeps only the blocking call.
        /// </summary>
        public override void Focus()
        {
            ISkypeDialog sd;
            this.Focus(out sd);
        }

        public override IAsyncResult BeginFocus(
            AsyncCallback callback,
            object state)
        {
            ISkypeDialog sd;
            return this.BeginFocus(out sd, callback, state);
        }

        /// <summary>
        /// BeginInvoke runs Focus(out sd) on a thread-pool thread. The dialog that call creates is
        /// handed back through EndFocus.
        /// </summary>
        public override IAsyncResult BeginFocus(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            return this.focusMethod.BeginInvoke(out sd, callback, state);
        }

        /// <summary>
        /// EndInvoke blocks until the pooled call finishes and rethrows its exception, such as the
        /// one raised for a Refused status.
        /// </summary>
        public override void EndFocus(out ISkypeDialog sd, IAsyncResult result)
        {
            this.focusMethod.EndInvoke(out sd, result);
        }

        public override void EndFocus(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndFocus(out sd, result);
        }

        /// <summary>
        /// Skype を最小化します。
        /// </summary>
        public override void Minimize(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // #00x MINIMIZE
            SkypeDialogConcrete command
                = new SkypeDialogConcrete((ulong)Interlocked.Increment(ref APICounter), "MINIMIZE");

            sd = command;
            // Only Focus and Minimize forward the completion to a controller event; the other
            // commands report only through their dialog.
            command.OnResponse += new SkypeDialogEventHandler(FireOnMinimize);
            this.AddCommand(command);
            command.Wait();
        }

        public override void Minimize()
        {
            ISkypeDialog sd;
            this.Minimize(out sd);
        }

        public override IAsyncResult BeginMinimize(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            return this.minimizeMethod.BeginInvoke(out sd, callback, state);
        }

        /// <summary>
        /// The dialog is taken out only to fit EndInvoke's signature, then discarded.
        /// </summary>
        public override void EndMinimize(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.minimizeMethod.EndInvoke(out sd, result);
        }

        public override IAsyncResult BeginMinimize(
            AsyncCallback callback,
            object state)
        {
            ISkypeDialog sd;
            // Calls the delegate directly rather than through the out overload; the effect is the
            // same.
            return this.minimizeMethod.BeginInvoke(out sd, callback, state);
        }

        public override void EndMinimize(out ISkypeDialog sd, IAsyncResult result)
        {
            this.minimizeMethod.EndInvoke(out sd, result);
        }

        /// <summary>
        /// Skype のバージョン情報を返します
        /// </summary>
        /// <returns>Skype バージョン</returns>
        public override SkypeVersion GetSkypeVersion()
        {
            // Blocks until the reply arrives, then returns the parsed version.
            ISkypeDialog sd;
            return this.GetSkypeVersion(out sd);
        }

        public override SkypeVersion GetSkypeVersion(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // #00x GET SKYPEVERSION
            SkypeDialogConcrete command
                = new SkypeDialogConcrete((ulong)Interlocked.Increment(ref APICounter), "GET SKYPEVERSION");

            sd = command;
            this.AddCommand(command);
            command.Wait();

            // The reply keeps its "#id " prefix, so the first space marks where the prefix ends.
            // Skipping "SKYPEVERSION" plus one more character lands on the space before the
            // number. Example: "#5 SKYPEVERSION 1.2.3" gives responseStart 2 and start index 15,
            // so the text is " 1.2.3".
            int responseStart = command.Response.ResponseString.IndexOf(" ");
            string responseVersion
                = command.Response.ResponseString.Substring(
                responseStart + "SKYPEVERSION".Length + 1);

            // Split gives " 1", "2" and "3", and uint.Parse accepts the leading space by default.
            // Only the first three parts are read: a fourth part is ignored, and fewer than three
            // throw IndexOutOfRangeException.
            string[] responseNumbers = responseVersion.Split('.');

            // The parts are stored in version before it is returned, so the request started by the
            // constructor fills it as well.
            version.MajorVersion = uint.Parse(responseNumbers[0]);
            version.MinarVersion = uint.Parse(responseNumbers[1]);
            version.BulidVersion = uint.Parse(responseNumbers[2]);

            return version;
        }

        public override IAsyncResult BeginGetSkypeVersion(
            AsyncCallback callback,
            object state)
        {
            ISkypeDialog sd;
            return this.BeginGetSkypeVersion(out sd, callback, state);
        }

        public override SkypeVersion EndGetSkypeVersion(IAsyncResult result)
        {
            ISkypeDialog sd;
            return this.EndGetSkypeVersion(out sd, result);
        }

        public override IAsyncResult BeginGetSkypeVersion(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            // The pooled call parses the version; EndGetSkypeVersion returns it.
            return this.getSkypeVersion.BeginInvoke(out sd, callback, state);
        }

        public override SkypeVersion EndGetSkypeVersion(
            out ISkypeDialog sd,
            IAsyncResult result)
        {
            // EndInvoke returns the parsed version and rethrows any parse or status exception from
            // the pooled call.
            return this.getSkypeVersion.EndInvoke(out sd, result);
        }

        /// <summary>
        /// 指定した連絡先に電話をする
        /// </summary>
        /// <param name="contact">連絡先</param>
        public override void Call(string contact)
        {
            ISkypeDialog sd;
            this.Call(out sd, contact);
        }

        public override void Call(out ISkypeDialog sd, string contact)
        {
            // The contact is appended as given, so whatever the caller passes, spaces included,
            // becomes part of the command text.
            if (this.attachStatus == AttachStatusType.Refused)
            {
                //SkypeApi 未接続エラー
                throw new Exception();
            }

            // #00x CALL contact
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        "CALL " + contact);

            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginCall(string contact, AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginCall(out sd, contact, callback, state);
        }

        /// <summary>
        /// EndBeginCall is the End method paired with BeginCall.
        /// </summary>
        public override void EndBeginCall(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndBeginCall(out sd, result);
        }

        public override IAsyncResult BeginCall(
            out ISkypeDialog sd,
            string contact,
            AsyncCallback callback,
            object state)
        {
            return this.callMethod.BeginInvoke(out sd, contact, callback, state);
        }

        public override void EndBeginCall(out ISkypeDialog sd, IAsyncResult result)
        {
            this.callMethod.EndInvoke(out sd, result);
        }

        /// <summary>
        /// 現在コールしている電話パケットを取る
        /// </summary>
        public override void Pickup()
        {
            ISkypeDialog sd;
            this.Pickup(out sd);
        }

        public override void Pickup(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // The call ID is read when this method runs, not when the worker sends the command.
            // The text is the same as the one ResumeCall sends. Example: a currentCallID of 12
            // gives "SET CALL 12 STATUS INPROGRESS".
            string s = string.Format("SET CALL {0} STATUS INPROGRESS", this.currentCallID);

            // #00x SET CALL
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s);

            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginPickup(AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginPickup(out sd, callback, state);
        }

        public override void EndPickup(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndPickup(out sd, result);
        }

        public override IAsyncResult BeginPickup(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            return this.pickupMethod.BeginInvoke(out sd, callback, state);
        }

        public override void EndPickup(out ISkypeDialog sd, IAsyncResult result)
        {
            this.pickupMethod.EndInvoke(out sd, result);
        }

        /// <summary>
        /// 現在コールしている電話パケットを切る
        /// </summary>
        public override void Hangup()
        {
            ISkypeDialog sd;
            this.Hangup(out sd);
        }

        public override void Hangup(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // Uses currentCallID as it stands at this moment. Example: 12 gives "SET CALL 12
            // STATUS FINISHED".
            string s = string.Format("SET CALL {0} STATUS FINISHED", this.currentCallID);

            // #00x SET CALL
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s);
            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginHangup(AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginHangup(out sd, callback, state);
        }

        public override void EndHangup(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndHangup(out sd, result);
        }

        public override IAsyncResult BeginHangup(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            return this.hangupMethod.BeginInvoke(out sd, callback, state);
        }

        public override void EndHangup(out ISkypeDialog sd, IAsyncResult result)
        {
            this.hangupMethod.EndInvoke(out sd, result);
        }

        /// <summary>
        /// ミュートになっているかを取得します
        /// </summary>
        /// <returns>ミュートになっているか</returns>
        public override bool GetMute()
        {
            ISkypeDialog sd;
            return this.GetMute(out sd);
        }

        public override bool GetMute(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // #00x GET MUTE
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        "GET MUTE");

            sd = command;
            this.AddCommand(command);
            command.Wait();

            // Any reply that does not contain "MUTE ON", such as "#7 MUTE OFF", gives false.
            return (command.Response.ResponseString.Contains("MUTE ON"));
        }

        public override IAsyncResult BeginGetMute(AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginGetMute(out sd, callback, state);
        }

        public override bool EndGetMute(IAsyncResult result)
        {
            ISkypeDialog sd;
            return this.EndGetMute(out sd, result);
        }

        public override IAsyncResult BeginGetMute(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            return this.getMute.BeginInvoke(out sd, callback, state);
        }

        public override bool EndGetMute(out ISkypeDialog sd, IAsyncResult result)
        {
            return this.getMute.EndInvoke(out sd, result);
        }

        /// <summary>
        /// Skype にミュートを設定します
        /// </summary>
        /// <param name="mute">ミュートにするか</param>
        public override void SetMute(bool mute)
        {
            ISkypeDialog sd;
            this.SetMute(out sd, mute);
        }

        public override void SetMute(out ISkypeDialog sd, bool mute)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // Example: mute true gives "SET MUTE ON", and the worker later adds the "#id " prefix.
            StringBuilder s = new StringBuilder();

            s.Append("SET MUTE ");
            if (mute)
            {
                s.Append("ON");
            }
            else
            {
                s.Append("OFF");
            }

            // #00x SET MUTE
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s.ToString());

            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginSetMute(bool mute, AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginSetMute(out sd, mute, callback, state);
        }

        public override void EndSetMute(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndSetMute(out sd, result);
        }

        public override IAsyncResult BeginSetMute(
            out ISkypeDialog sd,
            bool mute,
            AsyncCallback callback,
            object state)
        {
            return this.setMute.BeginInvoke(out sd, mute, callback, state);
        }

        public override void EndSetMute(out ISkypeDialog sd, IAsyncResult result)
        {
            this.setMute.EndInvoke(out sd, result);
        }

        /// <summary>
        /// 現在、コールしている電話パケットを保留にします
        /// </summary>
        public override void HoldCall()
        {
            ISkypeDialog sd;
            this.HoldCall(out sd);
        }

        public override void HoldCall(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                throw new Exception();
            }

            // Reads CurrentCallID, whereas Pickup and Hangup read currentCallID.
            string s = string.Format("SET CALL {0} STATUS ONHOLD", this.CurrentCallID);

            // #00x SET HOLD
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s);
            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginHoldCall(AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginHoldCall(out sd, callback, state);
        }

        public override void EndHoldCall(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndHoldCall(out sd, result);
        }

        public override IAsyncResult BeginHoldCall(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            return this.holdCall.BeginInvoke(out sd, callback, state);
        }

        public override void EndHoldCall(out ISkypeDialog sd, IAsyncResult result)
        {
            this.holdCall.EndInvoke(out sd, result);
        }

        /// <summary>
        /// 現在、コールしている電話パケットを再開します
        /// </summary>
        public override void ResumeCall()
        {
            ISkypeDialog sd;
            this.ResumeCall(out sd);
        }

        public override void ResumeCall(out ISkypeDialog sd)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // Sends the same status text as Pickup, built from CurrentCallID.
            string s = string.Format("SET CALL {0} STATUS INPROGRESS", this.CurrentCallID);

            // #00x SET CALL ID
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s);

            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginResumeCall(AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginResumeCall(out sd, callback, state);
        }

        public override void EndResumeCall(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndResumeCall(out sd, result);
        }

        public override IAsyncResult BeginResumeCall(
            out ISkypeDialog sd,
            AsyncCallback callback,
            object state)
        {
            return this.resumeCall.BeginInvoke(out sd, callback, state);
        }

        public override void EndResumeCall(out ISkypeDialog sd, IAsyncResult result)
        {
            this.resumeCall.EndInvoke(out sd, result);
        }

        /// <summary>
        /// DTMF 信号を送信します
        /// </summary>
        /// <param name="digit">信号文字</param>
        public override void SendDTMF(char digit)
        {
            ISkypeDialog sd;
            this.SendDTMF(out sd, digit);
        }

        public override void SendDTMF(out ISkypeDialog sd, char digit)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // The digit is inserted without a check. Example: '5' with call 12 gives "SET CALL 12
            // DTMF 5".
            string s = string.Format("SET CALL {0} DTMF {1}", this.CurrentCallID, digit);

            // #00x SEND DTMF
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s);
            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginSendDTMF(char digit, AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginSendDTMF(out sd, digit, callback, state);
        }

        public override void EndSendDTMF(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndSendDTMF(out sd, result);
        }

        public override IAsyncResult BeginSendDTMF(
            out ISkypeDialog sd,
            char digit,
            AsyncCallback callback,
            object state)
        {
            return this.sendDTMF.BeginInvoke(out sd, digit, callback, state);
        }

        public override void EndSendDTMF(out ISkypeDialog sd, IAsyncResult result)
        {
            this.sendDTMF.EndInvoke(out sd, result);
        }

        /// <summary>
        /// キー入力を送信する
        /// </summary>
        /// <param name="digit">文字</param>
        public override void SendKey(char digit)
        {
            ISkypeDialog sd;
            this.SendKey(out sd, digit);
        }

        public override void SendKey(out ISkypeDialog sd, char digit)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // Sends the character as a released button. Example: '#' gives "BTN_RELEASED #".
            string s = string.Format("BTN_RELEASED {0}", digit);

            // #00x SEND Key
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s);
            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginSendKey(char digit, AsyncCallback callback, object state)
        {
            ISkypeDialog sd;
            return this.BeginSendKey(out sd, digit, callback, state);
        }

        public override void EndSendKey(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndSendKey(out sd, result);
        }

        public override IAsyncResult BeginSendKey(
            out ISkypeDialog sd,
            char digit,
            AsyncCallback callback,
            object state)
        {
            return this.sendKey.BeginInvoke(out sd, digit, callback, state);
        }

        public override void EndSendKey(out ISkypeDialog sd, IAsyncResult result)
        {
            this.sendKey.EndInvoke(out sd, result);
        }

        /// <summary>
        /// コントロールキー操作を送信します。
        /// </summary>
        public override void SendControlKey(KeyCodeType code)
        {
            ISkypeDialog sd;
            this.SendControlKey(out sd, code);
        }

        public override void SendControlKey(out ISkypeDialog sd, KeyCodeType code)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            string s = null;

            // HookOn and HookOff have their own command text; every other code becomes a button
            // release.
            if (code == KeyCodeType.HookOn)
            {
                s = "HOOK ON";
            }
            else if (code == KeyCodeType.HookOff)
            {
                s = "HOOK OFF";
            }
            else
            {
                // Uses the enum name in upper case, so a member named Abc gives "BTN_RELEASED
                // ABC". A value with no name is written as its number.
                s = string.Format("BTN_RELEASED {0}", code.ToString().ToUpper());
            }

            // HOOK / BTN_RELEASED
            SkypeDialogConcrete command = new SkypeDialogConcrete((ulong)Interlocked.Increment(ref APICounter), s);
            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginSendControlKey(
            KeyCodeType code,
            AsyncCallback callback,
            object state)
        {
            ISkypeDialog sd;
            return this.BeginSendControlKey(out sd, code, callback, state);
        }

        public override void EndSendControlKey(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndSendControlKey(out sd, result);
        }

        public override IAsyncResult BeginSendControlKey(
            out ISkypeDialog sd,
            KeyCodeType code,
            AsyncCallback callback,
            object state)
        {
            return this.sendControlKey.BeginInvoke(out sd, code, callback, state);
        }

        public override void EndSendControlKey(out ISkypeDialog sd, IAsyncResult result)
        {
            this.sendControlKey.EndInvoke(out sd, result);
        }

        /// <summary>
        /// Skype で使用するプロトコルのバージョンを設定します
        /// </summary>
        /// <param name="version">プロトコルのバージョン</param>
        public override void SetProtocol(string version)
        {
            ISkypeDialog sd;
            this.SetProtocol(out sd, version);
        }

        public override void SetProtocol(out ISkypeDialog sd, string version)
        {
            if (this.attachStatus == AttachStatusType.Refused)
            {
                // SkypeApi 未接続エラー
                throw new Exception();
            }

            // The version string is inserted as given. Example: "5" gives "PROTOCOL 5".
            string s = string.Format("PROTOCOL {0}", version);

            // #00x PROTOCOL version
            SkypeDialogConcrete command
                = new SkypeDialogConcrete(
                        (ulong)Interlocked.Increment(ref APICounter),
                        s);
            sd = command;
            this.AddCommand(command);
            command.Wait();
        }

        public override IAsyncResult BeginSetProtocol(
            string version,
            AsyncCallback callback,
            object state)
        {
            ISkypeDialog sd;
            return this.BeginSetProtocol(out sd, version, callback, state);
        }

        public override void EndSetProtocol(IAsyncResult result)
        {
            ISkypeDialog sd;
            this.EndSetProtocol(out sd, result);
        }

        public override IAsyncResult BeginSetProtocol(
            out ISkypeDialog sd,
            string version,
            AsyncCallback callback,
            object state)
        {
            return this.setProtocol.BeginInvoke(out sd, version, callback, state);
        }

        public override void EndSetProtocol(out ISkypeDialog sd, IAsyncResult result)
        {
            this.setProtocol.EndInvoke(out sd, result);
        }

        #endregion

        #region Controller Public define.
        /// <summary>
        /// The standard Win32 number of WM_COPYDATA, used by both SendCommand and WndProc.
        /// </summary>
        public const int WM_COPYDATA = 0x004A;
        #endregion

        #region Controller Dll Import
        /// <summary>
        /// Used by the constructor to turn the two API message names into message numbers.
        /// </summary>
        [DllImport("user32")]
        static extern int RegisterWindowMessage(string msg);

        /// <summary>
        /// Plain SendMessage, used only for the discover broadcast, whose lParam is zero.
        /// </summary>
        [DllImport("user32")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wp, IntPtr lp);

        /// <summary>
        /// The struct is passed by reference, so the receiver gets a pointer to a COPYDATASTRUCT.
        /// The int result is the value the receiver put in its message result.
        /// </summary>
        [DllImport("user32", EntryPoint = "SendMessageA")]
        static extern int SendMessageCds(IntPtr h, uint m, IntPtr wp, ref COPYDATASTRUCT cds);
        #endregion

        #region thread setting
        /// <summary>
        /// Zero until a Success attach reply arrives. WndProc accepts copy data only from this
        /// handle, and SendCommand clears it after a failed send.
        /// </summary>
        IntPtr skypeAPIWindowHandle = IntPtr.Zero;
        /// <summary>
        /// The sender handle for every outgoing message, fixed in the constructor.
        /// </summary>
        readonly IntPtr mainWindowHandle = IntPtr.Zero;

        object debugLock = new object();

        /// <summary>
        /// Manual reset: once an attach reply sets it, it stays set. Run's wait then stops holding
        /// commands back until a failed send after Success resets it.
        /// </summary>
        ManualResetEvent attachWaitEvent = new ManualResetEvent(false);

        /// <summary>
        /// 送信待ちのコマンドを格納するキュー
        /// </summary>
        Queue<SkypeDialogConcrete> commandCollections
            = new Queue<SkypeDialogConcrete>();

        /// <summary>
        /// Dialogs sent with an address and not yet answered, keyed by ID. The worker thread writes
        /// it and WndProc reads it, always under a lock on this object.
        /// </summary>
        Dictionary<ulong, SkypeDialogConcrete> responseCollections
            = new Dictionary<ulong, SkypeDialogConcrete>();

        /// <summary>
        /// Registered message numbers, which stay 0 until the constructor sets them.
        /// </summary>
        int skypeControlAPIAttach = 0;

        int skypeControlAPIDiscover = 0;

        /// <summary>
        /// Written by Terminate and read by the worker thread.
        /// </summary>
        bool terminate;

        /// <summary>
        /// Created in the constructor, started by Start, and runs Run.
        /// </summary>
        Thread thread;

        /// <summary>
        /// The counter is incremented atomically before use, so the first ID is 1 and callers on
        /// different threads never share one. ID 0 stays reserved for commands sent without an
        /// address.
        /// </summary>
        static long APICounter;

        #endregion

        #region delegate
        /// <summary>
        /// The delegate shapes match the out-parameter overloads, so each delegate can back
        /// BeginInvoke and EndInvoke for one command.
        /// </summary>
        delegate void SkypeProcedure(out ISkypeDialog sd);

        delegate void SkypeProcedureForBool(out ISkypeDialog sd, bool flag);

        delegate void SkypeProcedureForChar(out ISkypeDialog sd, char data);

        delegate void SkypeProcedureForKeyCode(out ISkypeDialog sd, KeyCodeType data);

        delegate void SkypeProcedureForString(out ISkypeDialog sd, string data);

        SkypeProcedure focusMethod;

        SkypeProcedure minimizeMethod;

        /// <summary>
        /// A function form, so EndInvoke can return the parsed version.
        /// </summary>
        delegate SkypeVersion SkypeFunctionForSkypeVersion(out ISkypeDialog sd);

        SkypeFunctionForSkypeVersion getSkypeVersion;

        SkypeProcedureForString callMethod;

        SkypeProcedure pickupMethod;

        SkypeProcedure hangupMethod;

        /// <summary>
        /// A function form for GetMute, so EndInvoke can return the mute flag.
        /// </summary>
        delegate bool SkypeFunctionForBool(out ISkypeDialog sd);

        SkypeFunctionForBool getMute;

        SkypeProcedureForBool setMute;

        SkypeProcedure holdCall;

        SkypeProcedure resumeCall;

        SkypeProcedureForChar sendDTMF;
        SkypeProcedureForChar sendKey;

        SkypeProcedureForKeyCode sendControlKey;

        SkypeProcedureForString setProtocol;
        #endregion

        #region Local method

        /// <summary>
        /// Called by every command on the caller's thread. Enqueueing under the queue's own lock
        /// pairs with the dequeue in Run. Nothing is sent here; the command waits for the worker's
        /// next pass.
        /// </summary>
        void AddCommand(SkypeDialogConcrete command)
        {
            lock (this.commandCollections)
            {
                this.commandCollections.Enqueue(command);
            }
        }
        #endregion
    }
}
