/*
 * Defines the abstract face of a controller for a running Skype client: the static Create factory
 * returns Core.SkypeControllerConcrete bound to a window handle, and subclasses implement every
 * operation in synchronous and Begin/End asynchronous forms. Incoming protocol text is handed to
 * FireOnProtocol, which splits it on spaces, updates the protected state fields that the read-only
 * properties expose, and raises the matching event. Most events reach each subscriber through
 * delegate BeginInvoke, so the firing code does not wait for handlers; OnAttach is the exception
 * and runs synchronously. Static helpers look for Skype in the current user's registry hive and in
 * the process list.
 */
namespace Jp.DrasaRa.Skype {
	using System;
	using System.Runtime.InteropServices;

	using Jp.DrasaRa.Skype.Event;
	using Jp.DrasaRa.Skype.Message;

	/// <summary>
	/// Skypeを操作するためのインターフェイスを定義しています。
	/// 操作の多くは同期メソッドと非同期メソッドが用意されています。
	/// </summary>
	/// <seealso cref="Jp.DrasaRa.Skype.Core.SkypeControllerConcrete">SkypeController の実体</seealso>
	public abstract class SkypeController {
		public struct SkypeVersion
		{
			public uint MajorVersion;
			public uint MinarVersion;
			public uint BulidVersion;

			/// <summary>
			/// Joins the three parts with dots, so Major 2, Minor 0 and Build 32 give "2.0.32"; no
			/// part is padded or omitted.
			/// </summary>
			public override string ToString() {
				System.Text.StringBuilder buf = new System.Text.StringBuilder();
				buf.Append(MajorVersion.ToString());
				buf.Append(".");
				buf.Append(MinarVersion.ToString());
				buf.Append(".");
				buf.Append(BulidVersion.ToString());
				return buf.ToString();
			}
		}

		/// <summary>
		/// Values are fixed explicitly, so reordering members would not change their numbers; None
		/// (-1) is what attachStatus holds until a subclass assigns a result.
		/// </summary>
		public enum AttachStatusType : int
	{
			None = -1,
			Success = 0,
			PendingAuthorization = 1,
			Refused = 2,
			NotAvailable = 3,
			ApiAvailable = 32769,
		}

		/// <summary>
		/// コールの状態
		/// </summary>
		public enum CallStatusType : int {
			/// <summary>コールされる前。</summary>
			UnPlaced,
			/// <summary>相手に到達するためのパスを検索中です。(次は、Ringingか、Failed)</summary>
			Routing,
			/// <summary>コール先のネットワーク、またはサービスが、コール終了と同時にメッセージを聞くことが出来る状態にしています。(次は、Failed、RingingかMissed)</summary>
			EarlyMedia,
			/// <summary>終了したコールの終了理由が失敗。</summary>
			Failed,
			/// <summary>相手の着信を試みています。(次は、InProgress、Finished、RefusedかMissed)</summary>
			Ringing,
			/// <summary>接続されました。(次は、Finished)</summary>
			InProgress,
			/// <summary>一時的に保留中です。リジュームされるとInProgress</summary>
			OnHold,
			/// <summary>コール終了。</summary>
			Finished,
			/// <summary>不在だった。</summary>
			Missed,
			/// <summary>コールを受けませんでした。</summary>
			Refused,
			/// <summary>相手の話中でした。</summary>
			Busy,
			/// <summary>キャンセルされた。</summary>
			Canceled,
		};

		/// <summary>
		/// <c>SkypeController</c>の再接続状態
		/// </summary>
		public enum ConnStatusType : int
		{
			/// <summary>Online状態</summary>
			OnLine,
			Connecting,
			Pausing,
			OffLine,
			/// <summary>
			/// This is the initial value of connStatus, so ConnStatus reads LoggedOut before any
			/// connection status message arrives.
			/// </summary>
			LoggedOut,
		}

		/// <summary>
		/// <c>SkypeController</c>が操作するユーザーの状態
		/// </summary>
		[ComVisible(false)]
		public enum UserStatusType : int
		{
			/// <summary>
			/// As the first member this is 0, the default value, so userStatus reads Unkown until a
			/// user status message sets it, because the field has no initializer.
			/// </summary>
			Unkown,
			OnLine,
			OffLine,
			SkypeMe,
			Away,
			/// <summary>無効</summary>
			NA,

			DND,

			InVisible ,
			LoggedOut,
		}

		/// <summary>
		/// The control key passed to SendControlKey and its asynchronous forms.
		/// </summary>
		public enum KeyCodeType : int
		{
			///<value>Up キー</value>
			Up,
			///<value>Down キー</value>
			Down,
			///<value>受話器リフトオフ状態 </value>
			HookOff,
			///<value>受話器オンフック状態</value>
			HookOn,
		}

		/// <summary>
		/// 呼出表示
		/// </summary>
		/// <remarks>外国で廻ってる黄色い受話器アイコン</remarks>
		[ComVisible(false)]
		public enum RingToneType : int
		{
			/// <summary>
			/// Members carry explicit, non-contiguous numbers, so casting to int yields exactly
			/// these values.
			/// </summary>
			Ring             = 1101,
			RingBack         = 1102,
			/// <summary>話し中</summary>
			Busy             = 1103,
			Dialing          = 1104,
			Connecting       = 1105,
			Resume           = 1202,
			Hangup           = 1203,
			IncomingMessage  = 1204,
			OnLineAlert      = 1205,
		}

		/// <summary>
		/// Handlers receive a SkypeCallEventArgs built from the call ID and mapped status in
		/// FireOnProtocol.
		/// </summary>
		public delegate void SkypeCallEventHandler(object sender, SkypeCallEventArgs e);

		/// <summary>
		/// Raised by FireOnAttach with EventArgs.Empty, so a handler that needs the state has to
		/// read AttachStatus.
		/// </summary>
		public event EventHandler OnAttach;

		/// <summary>
		/// Raised at the end of FireOnProtocol for every message, recognised or not, after any
		/// state fields have been updated; handlers get no message text.
		/// </summary>
		public event EventHandler OnProtocol;

		/// <summary>
		/// コールステータスの変更を通知するイベントハンドラです。
		/// </summary>
		/// <remarks>
		/// AddHandler と RemoveHandler は通知メソッドの追加、削除を同期して動作します。
		/// 通知メソッド内でイベントハンドラの追加、削除を行うことはできません。
		/// </remarks>
		public event SkypeCallEventHandler OnCall;

		public delegate void SkypeConnEventHandler(object sender, SkypeConnEventArgs e);

		/// <summary>
		/// 接続状態の変更を通知するイベントハンドラです。
		/// </summary>
		/// <remarks>
		/// AddHandler と RemoveHandler は通知メソッドの追加、削除を同期して動作します。
		/// 通知メソッド内でイベントハンドラの追加、削除を行うことはできません。
		/// </remarks>
		public event SkypeConnEventHandler OnConnStatus;

		public delegate void SkypeUserEventHandler(object sender, SkypeUserEventArgs e);

		/// <summary>
		/// ユーザーステータスの変更を通知するイベントハンドラです。
		/// </summary>
		/// <remarks>
		/// AddHandler と RemoveHandler は通知メソッドの追加、削除を同期して動作します。
		/// 通知メソッド内でイベントハンドラの追加、削除を行うことはできません。
		/// </remarks>
		public event SkypeUserEventHandler OnUserStatus;

		/// <summary>
		/// OnFocus and OnMinimize are raised only through FireOnFocus and FireOnMinimize, which
		/// subclasses call.
		/// </summary>
		public delegate void SkypeDialogEventHandler(object sender, SkypeDialogEventArgs e);
		public event SkypeDialogEventHandler OnFocus;
		public event SkypeDialogEventHandler OnMinimize;


		/// <summary>
		/// The window handle is passed unchanged to the concrete class; this is the only public way
		/// to obtain an instance, since the constructor is protected.
		/// </summary>
		public static SkypeController Create(IntPtr hWnd) {
			return new Core.SkypeControllerConcrete(hWnd);
		}

		/// <summary>
		/// Each operation comes in four forms: plain, with an out ISkypeDialog, and Begin/End pairs
		/// of both; each End call takes the IAsyncResult from the matching Begin call.
		/// </summary>
		public abstract void Focus();
		public abstract void Focus(out ISkypeDialog sd);

		public abstract IAsyncResult BeginFocus(AsyncCallback callback, object state);
		public abstract void EndFocus(IAsyncResult result);
		public abstract IAsyncResult BeginFocus(out ISkypeDialog sd, AsyncCallback callback,
			object state);
		public abstract void EndFocus(out ISkypeDialog sd, IAsyncResult result);

		public abstract void Minimize();
		public abstract void Minimize(out ISkypeDialog sd);


		public abstract IAsyncResult BeginMinimize(AsyncCallback callback, object state);
		public abstract void EndMinimize(IAsyncResult result);
		public abstract IAsyncResult BeginMinimize(out ISkypeDialog sd, AsyncCallback callback,
			object state);
		public abstract void EndMinimize(out ISkypeDialog sd, IAsyncResult result);

		public abstract SkypeVersion GetSkypeVersion();
		public abstract SkypeVersion GetSkypeVersion(out ISkypeDialog sd);

		public abstract IAsyncResult BeginGetSkypeVersion(AsyncCallback callback,
			object state);
		public abstract SkypeVersion EndGetSkypeVersion(IAsyncResult result);
		public abstract IAsyncResult BeginGetSkypeVersion(out ISkypeDialog sd,
			AsyncCallback callback, object state);
		public abstract SkypeVersion EndGetSkypeVersion(out ISkypeDialog sd, IAsyncResult result);

		public abstract void Call(string contact);
		public abstract void Call(out ISkypeDialog sd, string contact);

		public abstract IAsyncResult BeginCall(string contact, AsyncCallback callback,
			object state);
		/// <summary>
		/// Completes BeginCall; the name differs from the other End methods, so callers must pair
		/// it by hand.
		/// </summary>
		public abstract void EndBeginCall(IAsyncResult result);
		public abstract IAsyncResult BeginCall(out ISkypeDialog sd, string contact, AsyncCallback callback,
			object state);
		public abstract void EndBeginCall(out ISkypeDialog sd, IAsyncResult result);

		public abstract void Pickup();
		public abstract void Pickup(out ISkypeDialog sd);


		public abstract IAsyncResult BeginPickup(AsyncCallback callback, object state);
		public abstract void EndPickup(IAsyncResult result);
		public abstract IAsyncResult BeginPickup(out ISkypeDialog sd, AsyncCallback callback,
			object state);
		public abstract void EndPickup(out ISkypeDialog sd, IAsyncResult result);

		public abstract void Hangup();
		public abstract void Hangup(out ISkypeDialog sd);

		public abstract IAsyncResult BeginHangup(AsyncCallback callback, object state);
		public abstract void EndHangup(IAsyncResult result);
		public abstract IAsyncResult BeginHangup(out ISkypeDialog sd, AsyncCallback callback,
			object state);
		public abstract void EndHangup(out ISkypeDialog sd, IAsyncResult result);

		public abstract bool GetMute();
		public abstract bool GetMute(out ISkypeDialog sd);

		public abstract IAsyncResult BeginGetMute(AsyncCallback callback,
			object state);
		public abstract bool EndGetMute(IAsyncResult result);
		public abstract IAsyncResult BeginGetMute(out ISkypeDialog sd,
			AsyncCallback callback, object state);
		public abstract bool EndGetMute(out ISkypeDialog sd, IAsyncResult result);

		public abstract void SetMute(bool mute);
		public abstract void SetMute(out ISkypeDialog sd, bool mute);

		public abstract IAsyncResult BeginSetMute(bool mute, AsyncCallback callback,
			object state);
		public abstract void EndSetMute(IAsyncResult result);
		public abstract IAsyncResult BeginSetMute(out ISkypeDialog sd, bool mute, AsyncCallback callback,
			object state);
		public abstract void EndSetMute(out ISkypeDialog sd, IAsyncResult result);

		public abstract void HoldCall();
		public abstract void HoldCall(out ISkypeDialog sd);

		public abstract IAsyncResult BeginHoldCall(AsyncCallback callback, object state);
		public abstract void EndHoldCall(IAsyncResult result);
		public abstract IAsyncResult BeginHoldCall(out ISkypeDialog sd, AsyncCallback callback,
			object state);
		public abstract void EndHoldCall(out ISkypeDialog sd, IAsyncResult result);

		public abstract void ResumeCall();
		public abstract void ResumeCall(out ISkypeDialog sd);

		public abstract IAsyncResult BeginResumeCall(AsyncCallback callback,
			object state);
		public abstract void EndResumeCall(IAsyncResult result);
		public abstract IAsyncResult BeginResumeCall(out ISkypeDialog sd, AsyncCallback callback,
			object state);
		public abstract void EndResumeCall(out ISkypeDialog sd, IAsyncResult result);

		public abstract void SendDTMF(char digit);
		public abstract void SendDTMF(out ISkypeDialog sd, char digit);

		public abstract IAsyncResult BeginSendDTMF(char digit, 
			AsyncCallback callback, object state);
		public abstract void EndSendDTMF(IAsyncResult result);
		public abstract IAsyncResult BeginSendDTMF(out ISkypeDialog sd, char digit, AsyncCallback callback,
			object state);
		public abstract void EndSendDTMF(out ISkypeDialog sd, IAsyncResult result);

		public abstract void SendKey(char digit);
		public abstract void SendKey(out ISkypeDialog sd, char digit);

		public abstract IAsyncResult BeginSendKey(char digit, AsyncCallback callback,
			object state);
		public abstract void EndSendKey(IAsyncResult result);
		public abstract IAsyncResult BeginSendKey(out ISkypeDialog sd, char digit, AsyncCallback callback,
			object state);
		public abstract void EndSendKey(out ISkypeDialog sd, IAsyncResult result);

		public abstract void SendControlKey(KeyCodeType code);
		public abstract void SendControlKey(out ISkypeDialog sd, KeyCodeType code);

		public abstract IAsyncResult BeginSendControlKey(KeyCodeType code, AsyncCallback callback,
			object state);
		public abstract void EndSendControlKey(IAsyncResult result);
		public abstract IAsyncResult BeginSendControlKey(out ISkypeDialog sd, KeyCodeType code, AsyncCallback callback,
			object state);
		public abstract void EndSendControlKey(out ISkypeDialog sd, IAsyncResult result);

		public abstract void SetProtocol(string version);
		public abstract void SetProtocol(out ISkypeDialog sd, string version);

		public abstract IAsyncResult BeginSetProtocol(string version, AsyncCallback callback,
			object state);
		public abstract void EndSetProtocol(IAsyncResult result);
		public abstract IAsyncResult BeginSetProtocol(out ISkypeDialog sd, string version, AsyncCallback callback,
			object state);
		public abstract void EndSetProtocol(out ISkypeDialog sd, IAsyncResult result);

		/// <summary>
		/// Properties only read the protected fields; FireOnProtocol and subclasses are the only
		/// writers.
		/// </summary>
		public AttachStatusType AttachStatus {
			get { return attachStatus; }
		}

		public ConnStatusType ConnStatus {
			get { return connStatus; }
		}

		public UserStatusType UserStatus {
			get { return userStatus; }
		}

		/// <summary>
		/// Stays 0 until the first call status message, then holds the ID from the most recent call
		/// status change, whichever call that was.
		/// </summary>
		public int CurrentCallID {
			get { return currentCallID; }
		}

		public string CurrentUserHandle {
			get { return currentUserHandle; }
		}

		public SkypeVersion Version {
			get { return version; }
		}

		/// <summary>
		/// Precondition: message must not be null, because Split is called on it. For example, a
		/// message whose tokens are SkypeMessage.CALL, 1234, SkypeMessage.STATUS and
		/// SkypeMessage.RINGING sets currentCallID to 1234 and raises OnCall with Ringing, then
		/// OnProtocol.
		/// </summary>
		protected void FireOnProtocol(string message) {
			// Only the first space-separated token selects a branch; messages matching none of the
			// three cases skip straight to the OnProtocol notification.
			switch (message.Split(' ')[0]) {
			case SkypeMessage.CALL:
				CallStatusType csType;
				string[] csArray = message.Split(' ');
				// A call message with fewer than three tokens, or a non-numeric ID, throws here;
				// the exception leaves the method, so OnProtocol is not raised for that message.
				int callID = Int32.Parse(csArray[1]);
				// Only the status property of a call raises OnCall; other call properties change
				// no state and only reach OnProtocol.
				if (csArray[2].Equals(SkypeMessage.STATUS)) {
					switch (csArray[3]) {
						case SkypeMessage.UNPLACED:
							csType = CallStatusType.UnPlaced;
							break;
						case SkypeMessage.ROUTING:
							csType = CallStatusType.Routing;
							break;
						case SkypeMessage.EARLYMEDIA:
							csType = CallStatusType.EarlyMedia;
							break;
						case SkypeMessage.FAILED:
							csType = CallStatusType.Failed;
							break;
						case SkypeMessage.RINGING:
							csType = CallStatusType.Ringing;
							break;
						case SkypeMessage.INPROGRESS:
							csType = CallStatusType.InProgress;
							break;
						case SkypeMessage.ONHOLD:
							csType = CallStatusType.OnHold;
							break;
						case SkypeMessage.FINISHED:
							csType = CallStatusType.Finished;
							break;
						case SkypeMessage.MISSED:
							csType = CallStatusType.Missed;
							break;
						case SkypeMessage.REFUSED:
							csType = CallStatusType.Refused;
							break;
						case SkypeMessage.BUSY:
							csType = CallStatusType.Busy;
							break;
						case SkypeMessage.CANCELLED:
							csType = CallStatusType.Canceled;
							break;
						// Any unrecognised call status is reported as UnPlaced.
						default:
							csType = CallStatusType.UnPlaced;
							break;
					}
					// The ID is stored before handlers are dispatched, so a handler that reads
					// CurrentCallID sees this call.
					currentCallID = callID;
					FireOnCall(this, new SkypeCallEventArgs(callID, csType));
				}
				break;

			case SkypeMessage.CONNSTATUS:
				string[] csts = message.Split(' ');
				switch (csts[1]) {
					case SkypeMessage.ONLINE:
						connStatus = ConnStatusType.OnLine;
						break;
					case SkypeMessage.CONNECTING:
						connStatus = ConnStatusType.Connecting;
						break;
					case SkypeMessage.PAUSING:
						connStatus = ConnStatusType.Pausing;
						break;
					case SkypeMessage.OFFLINE:
						connStatus = ConnStatusType.OffLine;
						break;
					case SkypeMessage.LOGGEDOUT:
						connStatus = ConnStatusType.LoggedOut;
						break;
					// An unrecognised token leaves connStatus unchanged, yet OnConnStatus still
					// fires, carrying the previous value.
					default:
						break;
				}
				if (OnConnStatus != null) {
					// BeginInvoke needs a delegate with a single target, so the invocation list is
					// walked and each handler is started separately; each one may run concurrently
					// with the others and after later messages.
					foreach (SkypeConnEventHandler handler in OnConnStatus.GetInvocationList()) {
						// Each handler gets its own args object holding the status value at the
						// moment of dispatch, so later messages do not change what an earlier
						// handler sees.
						handler.BeginInvoke(this, new SkypeConnEventArgs(connStatus), null, null);
					}
				}
				break;

			case SkypeMessage.USERSTATUS:
				string[] usts = message.Split(' ');
				// With no default case, an unrecognised token keeps the previous userStatus, and
				// OnUserStatus still fires with that value.
				switch (usts[1]) {
					case SkypeMessage.UNKNOWN:
						userStatus = UserStatusType.Unkown;
						break;
					case SkypeMessage.ONLINE:
						userStatus = UserStatusType.OnLine;
						break;
					case SkypeMessage.OFFLINE:
						userStatus = UserStatusType.OffLine;
						break;
					case SkypeMessage.SKYPEME:
						userStatus = UserStatusType.SkypeMe;
						break;
					case SkypeMessage.AWAY:
						userStatus = UserStatusType.Away;
						break;
					case SkypeMessage.NA:
						userStatus = UserStatusType.NA;
						break;
					case SkypeMessage.DND:
						userStatus = UserStatusType.DND;
						break;
					case SkypeMessage.INVISIBLE:
						userStatus = UserStatusType.InVisible;
						break;
					case SkypeMessage.LOGGEDOUT:
						userStatus = UserStatusType.LoggedOut;
						break;
				}
				if (OnUserStatus != null) {
					foreach (SkypeUserEventHandler handler in OnUserStatus.GetInvocationList()) {
						handler.BeginInvoke(this, new SkypeUserEventArgs(userStatus), null, null);
					}
				}
				break;
			}

			// This runs after the switch for every message, so OnProtocol follows any call,
			// connection or user status event that was dispatched for it.
			if (OnProtocol != null) {
				foreach (EventHandler handler in OnProtocol.GetInvocationList()) {
					handler.BeginInvoke(this, EventArgs.Empty,  null, null); 
				}
			}
		}

		/// <summary>
		/// Uses the same per-handler BeginInvoke pattern, but every handler shares the single args
		/// object passed in.
		/// </summary>
		protected void FireOnCall(object sender, SkypeCallEventArgs e) {
			if (OnCall != null) {
				foreach (SkypeCallEventHandler handler in OnCall.GetInvocationList()) {
					handler.BeginInvoke(sender, e, null, null); 
				}
			}
		}

		protected void FireOnFocus(object sender, SkypeDialogEventArgs e) {
			if (OnFocus != null) {
				foreach (SkypeDialogEventHandler handler in OnFocus.GetInvocationList()) {
					handler.BeginInvoke(sender, e, null, null); 
				}
			}
		}

		protected void FireOnMinimize(object sender, SkypeDialogEventArgs e) {
			if (OnMinimize != null) {
				foreach (SkypeDialogEventHandler handler in OnMinimize.GetInvocationList()) {
					handler.BeginInvoke(sender, e, null, null); 
				}
			}
		}

		/// <summary>
		/// Unlike the other Fire methods, this invokes the whole delegate on the caller's thread,
		/// so it returns only after all handlers finish, and a handler exception propagates to the
		/// caller.
		/// </summary>
		protected void FireOnAttach(AttachStatusType status) {
			if (OnAttach != null) {
				OnAttach(this, EventArgs.Empty);
			}
		}

		/// <summary>
		/// Initial state before any message arrives: attach None, connection LoggedOut, user status
		/// Unkown (0), call ID 0, handle null and version 0.0.0.
		/// </summary>
		protected AttachStatusType attachStatus = AttachStatusType.None;
		protected ConnStatusType  connStatus    = ConnStatusType.LoggedOut;
		protected UserStatusType  userStatus;
		protected int currentCallID = 0;
		protected string currentUserHandle;
		protected SkypeVersion version;

		/// <summary>
		/// Skype バージョン 2.0.32.223 で作成
		/// </summary>
		public static bool IsSkypeInstalled {
			// True whenever the current user's Skype\Phone subkey exists; neither the path value
			// nor any files are checked. The using block disposes the key after the test.
			get {
				using (var key =
					Microsoft.Win32.Registry
					.CurrentUser
					.OpenSubKey(@"Software\Skype\Phone", false)) {
					return (key != null);
				}
			}
		}

		/// <summary>
		/// Throws a plain Exception when the subkey is missing. It returns null when the SkypePath
		/// value is absent, and the cast throws InvalidCastException when the value is not a
		/// string, in which case the key is left unclosed.
		/// </summary>
		public static string SkypeInstallPath {
			get {
				var key =
					Microsoft.Win32.Registry
					.CurrentUser
					.OpenSubKey(@"Software\Skype\Phone", false);

				if (key == null) {
					throw new Exception();
				}

				string path = (string)key.GetValue("SkypePath");
				key.Close();
				return path;
			}
		}

		public static bool IsSkypeProcessRunning {
			get {
				// GetProcessesByName matches the process name without an extension and looks at
				// every process on the local machine.
				var ps = System.Diagnostics.Process.GetProcessesByName("Skype");
				return (ps.Length > 0);
			}
		}

		/// <summary>
		/// Protected so that instances come from Create or a subclass.
		/// </summary>
		protected SkypeController() {}

		public abstract void Start();
		public abstract void Join();
		public abstract void Terminate();
		/// <summary>
		/// The window message is passed by reference and the bool result is left to the
		/// implementation; Start, Join and Terminate likewise define their order and threading only
		/// in the concrete class.
		/// </summary>
		public abstract bool WndProc(ref System.Windows.Forms.Message m);
	}
}
