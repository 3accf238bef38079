/*
 * Runs a command-line demo of the controller: a hidden form owns the window that receives the
 * client's replies, and its WndProc passes each message to the controller first. Main creates the
 * window, wires handlers that print attach, connection, user and call events, and starts the
 * controller. A second thread then asks for the version, places a call, waits for Ringing, hangs
 * up and waits for Finished. Two ManualResetEvents carry those call states from the OnCall handler
 * to that thread. Afterwards the thread stops the controller and posts Close, which ends
 * Application.Run.
 */
namespace Jp.DrasaRa.Skype.Example
{
    using System;
    using System.Threading;
    using System.Windows.Forms;

    using Jp.DrasaRa.Skype.Event;

    /// <summary>
    /// A form that hosts the controller: it attaches, prints the client's version, calls the
    /// contact named on the command line, prints the call's events, hangs up and exits.
    /// </summary>
    internal class Program : Form
    {
        /// <summary>
        /// Stays null until Main assigns it, after the window handle already exists.
        /// </summary>
        private SkypeController controller;

        protected override void WndProc(ref Message m)
        {
            // The controller returns true for messages it consumed; anything else, including
            // messages that arrive before the controller is set, gets the form's default handling.
            if (this.controller == null || !this.controller.WndProc(ref m))
            {
                base.WndProc(ref m);
            }
        }

        [STAThread]
        private static void Main(string[] args)
        {
            // With no argument, the demo calls the contact echo123.
            string contact = args.Length > 0 ? args[0] : "echo123";
            Program form = new Program();
            // Reading Handle forces the form's window to be created, so the controller has a real
            // window to receive replies on.
            SkypeController controller = SkypeController.Create(form.Handle);
            form.controller = controller;

            ManualResetEvent ringing = new ManualResetEvent(false);
            ManualResetEvent finished = new ManualResetEvent(false);
            controller.OnAttach += delegate(object sender, EventArgs e)
            {
                Console.WriteLine("Attach: {0}", controller.AttachStatus);
            };
            controller.OnConnStatus += delegate(object sender, SkypeConnEventArgs e)
            {
                Console.WriteLine("Connection: {0}", e.ConnStatus);
            };
            controller.OnUserStatus += delegate(object sender, SkypeUserEventArgs e)
            {
                Console.WriteLine("User: {0}", e.UserStatus);
            };
            controller.OnCall += delegate(object sender, SkypeCallEventArgs e)
            {
                Console.WriteLine("Call {0}: {1}", e.CallID, e.CallStatus);
                // Every other call status is only printed.
                if (e.CallStatus == SkypeController.CallStatusType.Ringing)
                {
                    ringing.Set();
                }
                else if (e.CallStatus == SkypeController.CallStatusType.Finished)
                {
                    finished.Set();
                }
            };
            // Start comes before any command is sent on the worker thread below.
            controller.Start();

            // Commands block until the reply comes through this form's WndProc, so they run
            // on a thread of their own while the form's message loop runs.
            new Thread(delegate()
            {
                try
                {
                    Console.WriteLine("Version: {0}", controller.GetSkypeVersion());
                    Console.WriteLine("Calling {0}", contact);
                    controller.Call(contact);
                    ringing.WaitOne();
                    controller.Hangup();
                    finished.WaitOne();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Failed: {0}", e);
                }
                // Reached after success or failure, so the controller is always terminated and
                // joined before the form closes.
                controller.Terminate();
                controller.Join();
                // Close must run on the UI thread; BeginInvoke posts it there instead of blocking
                // this thread.
                form.BeginInvoke(new MethodInvoker(form.Close));
            }).Start();
            // Pumps the form's messages until Close, which is what lets the blocking commands on
            // the other thread receive their replies.
            Application.Run(form);
        }
    }
}
