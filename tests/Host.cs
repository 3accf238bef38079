namespace Jp.DrasaRa.Skype.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows.Forms;

    /// <summary>
    /// Hosts a controller as a program does: a form on the UI thread, whose handle goes to
    /// SkypeController.Create and whose WndProc forwards every message to the controller.
    /// </summary>
    internal sealed class Host : IDisposable
    {
        internal static readonly TimeSpan Limit = TimeSpan.FromSeconds(10);

        private sealed class HostForm : Form
        {
            internal SkypeController Controller;

            protected override void WndProc(ref Message m)
            {
                if (this.Controller == null || !this.Controller.WndProc(ref m))
                {
                    base.WndProc(ref m);
                }
            }
        }

        /// <summary>
        /// The one UI thread, whose message loop runs for the whole test run; every host form is
        /// made on it through this control.
        /// </summary>
        private static readonly Control ui = StartUi();

        private readonly HostForm form;
        private bool started;

        private static Control StartUi()
        {
            Control anchor = new Control();
            ManualResetEvent ready = new ManualResetEvent(false);
            Thread thread = new Thread(delegate()
            {
                anchor.CreateControl();
                ready.Set();
                Application.Run();
            });
            thread.IsBackground = true;
            thread.Start();
            if (!ready.WaitOne(Limit))
            {
                throw new TimeoutException();
            }
            return anchor;
        }

        internal Host()
        {
            this.form = (HostForm)ui.Invoke(new Func<HostForm>(delegate()
            {
                HostForm created = new HostForm();
                created.Controller = SkypeController.Create(created.Handle);
                return created;
            }));
        }

        internal SkypeController Controller
        {
            get { return this.form.Controller; }
        }

        internal IntPtr Handle
        {
            get { return this.form.Handle; }
        }

        internal void Start()
        {
            this.started = true;
            this.Controller.Start();
        }

        /// <summary>
        /// Starts the controller and waits until the client has attached it.
        /// </summary>
        internal void Attach()
        {
            this.Start();
            Until(() => this.Controller.AttachStatus == SkypeController.AttachStatusType.Success);
        }

        public void Dispose()
        {
            if (this.started)
            {
                Within(() => { this.Controller.Terminate(); this.Controller.Join(); });
            }
            ui.Invoke(new MethodInvoker(this.form.Dispose));
        }

        /// <summary>
        /// Runs a call that may block, failing the test if it has not returned within Limit.
        /// </summary>
        internal static T Within<T>(Func<T> call)
        {
            Task<T> task = Task.Run(call);
            if (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(Limit))
            {
                throw new TimeoutException();
            }
            return task.GetAwaiter().GetResult();
        }

        internal static void Within(Action call)
        {
            Within(() => { call(); return true; });
        }

        internal static void Until(Func<bool> condition)
        {
            DateTime end = DateTime.UtcNow + Limit;
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(10);
            }
        }
    }

    /// <summary>
    /// What an event handler was given, in any order, since handlers run on the thread pool.
    /// </summary>
    internal sealed class Seen<T>
    {
        private readonly List<T> items = new List<T>();

        internal void Add(object sender, T item)
        {
            lock (this.items)
            {
                this.items.Add(item);
                Monitor.PulseAll(this.items);
            }
        }

        /// <summary>
        /// Waits until a matching item has been given, and returns it.
        /// </summary>
        internal T Wait(Predicate<T> match)
        {
            lock (this.items)
            {
                int index;
                while ((index = this.items.FindIndex(match)) < 0)
                {
                    if (!Monitor.Wait(this.items, Host.Limit))
                    {
                        throw new TimeoutException();
                    }
                }
                return this.items[index];
            }
        }
    }
}
