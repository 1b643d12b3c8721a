#define TRACE

using System;
using System.Threading;
using System.Windows.Forms;
using System.Diagnostics;

namespace System.Threading
{
    /// <summary>
    /// Custom thread class which makes use of the .NET framework class <see cref="Thread" />, but adds some handy additional features. <see cref="CustomControlThread" /> instances can be <see cref="StartExecution">started</see> and <see cref="StopExecution">stopped</see>, offer different <see cref="RunMode">run modes</see> and support either <see cref="NotificationMode">asynchronous or synchronous notification</see>. Each thread class keeps track of its execution status (in <see cref="IdleEvent" />). And the most important thing, the actual work a thread does (i.e. it's code) is encapsuled and maintained in one single protected class method (<see cref="Execute" />). As <see cref="CustomControlThread" /> is based on the <see cref="Control" /> class, you can easily drag and drop it onto some container in Visual Studio.<p>
    /// To implement a custom thread based on <see cref="CustomControlThread" />, just derive a new class from <b>CustomControlThread</b> and provide the mandatory thread proc implementation by overwriting the abstract <see cref="Execute" /> method. It is highly recommended to overwrite the <see cref="Dispose">Dispose</see> method, too, in order to cascade the dispose calls to any managed resources used by your thread instance. If the overwritten <b>Dispose</b> method calls the <see cref="Dispose">Dispose</see> method of the base class, a special base class thread kill procedure is executed automatically, i.e. the worker thread finishes it's execution, before the contained managed resources are destroyed (unmanaged resources are released by the garbage collector, of course).
    /// </summary>
    public abstract class CustomControlThread : Control
    {
        /// <summary>
        /// Possible notification modes.
        /// </summary>
        public enum NotificationModeType
        {
            /// <summary>
            /// Asynchronous notification does not wait for the user interface thread to run the
            /// handler.
            /// </summary>
            Asynchronous = 1, // Execute using BeginInvoke() method, i.e. rather quick return
            Synchronous = 0,  // Execute using Invoke() method, i.e. return after method has been executed
        }

        /// <summary>
        /// Possible run modes.
        /// </summary>
        public enum RunModeType
        {
            Once = 0,        // Call the execute method only once
            Continously = 1, // Call the execute method continously until 'StopExecution' method is called
        }

        private string name;
        private Thread thread;
        /// <summary>
        /// The start and stop events are AutoResetEvents, so each Set satisfies exactly one wait.
        /// </summary>
        private AutoResetEvent threadStartEvent;
        private AutoResetEvent threadStopEvent;
        private ManualResetEvent threadKillEvent;
        /// <summary>
        /// Starts set (idle); StartExecution resets it and ThreadProc sets it again when a run
        /// ends.
        /// </summary>
        private ManualResetEvent threadIdleEvent;
        private RunModeType runMode = RunModeType.Once;
        private NotificationModeType notificationMode = NotificationModeType.Synchronous;

        /// <summary>
        /// Called whenever the execution of the thread has started.
        /// </summary>
        public event EventHandler ExecutionStarted;
        /// <summary>
        /// Called whenever the execution of the thread has stopped.
        /// </summary>
        public event EventHandler ExecutionStopped;
        /// <summary>
        /// Called once the execution of one single thread step has finished.
        /// </summary>
        public event EventHandler OneExecutionComplete;

        /// <summary>
        /// Stored delegates passed to Invoke or BeginInvoke, which raise the public events on the
        /// control's thread.
        /// </summary>
        private EventHandler onExecutionStarted;
        private EventHandler onExecutionStopped;
        private EventHandler onOneExecutionComplete;

        /// <summary>
        /// Gets or sets the notification mode used to communicate with the parent thread. By default, the "Synchronous" notificiation mode is used.
        /// </summary>
        public NotificationModeType NotificationMode
        {
            get { return notificationMode; }
            set { notificationMode = value; }
        }
        /// <summary>
        /// Gets or sets the thread run mode which defines how often the tread proc (which has to be provided in the derived class) is executed. It is either executed once whenever the 'StartExecution' method is called or executed endlessly until the 'StopExecution' method is called explicitly.
        /// </summary>
        public RunModeType RunMode
        {
            get { return runMode; }
            set { runMode = value; }
        }
        /// <summary>
        /// Gets the thread name.
        /// </summary>
        public string Name
        {
            get { return name; }
        }
        /// <summary>
        /// Gets the event which is set (i.e. <see cref="ManualResetEvent.WaitOne">raised</see>) while the thread is idle.
        /// </summary>
        public ManualResetEvent IdleEvent
        {
            get { return threadIdleEvent; }
        }
        /// <summary>
        /// Actual thread procedure which has to be implemented in derived classes. The implementation has to map the actual work done within a thread. Either this method can be called once or continously, as often as needed, using a thread run mode of either 'Once' or 'Continously' upon thread invocation. Use the 'StartExecution' method to execute this protected method. A caller can check for thread execution progress using the 'IdleEvent' property.
        /// </summary>
        protected abstract void Execute();

        /// <summary>
        /// Create new thread object and initialize all thread members.
        /// </summary>
        /// <param name="threadName">
        /// A <see cref="String" /> object that sets the thread name.
        /// </param>
        public CustomControlThread(string threadName)
        {
            ThreadStart start = null;
            // If any step throws, the control base is disposed in finally and the exception still
            // propagates.
            bool disposeControlOnException = true;

            try
            {
                this.name = threadName;
                this.onExecutionStarted = new EventHandler(OnExecutionStarted);
                this.onExecutionStopped = new EventHandler(OnExecutionStopped);
                this.onOneExecutionComplete = new EventHandler(OnOneExecutionComplete);
                this.threadIdleEvent = new ManualResetEvent(true);
                this.threadKillEvent = new ManualResetEvent(false);
                this.threadStartEvent = new AutoResetEvent(false);
                this.threadStopEvent = new AutoResetEvent(false);
                start = new ThreadStart(ThreadProc);
                this.thread = new Thread(start);
                // The worker starts right away and waits in ThreadProc until started or killed.
                this.thread.Start();

                disposeControlOnException = false;
            }
            finally
            {
                if (disposeControlOnException)
                {
                    base.Dispose(true);
                }
            }
        }

        #region Dispose
        /// <summary>
        /// Since the implementated 'Execute' method in the derived class could itself work with managed resources it may be neccessary to provide a overloaded 'Dispose' method in the derived class which handles a run-time dependend disposing - use with care. The recommended procedure is to overwrite 'Dispose' in the derived class and to call back the base class 'Dispose' method once managed resources have been closed explicitly. The base class 'Dispose' method has to be called in terms of an orderly thread disposure (i.e. kill thread before destroying any managed resources (unmanaged resources are destroyed by the garbage collector of course)).
        /// </summary>
        /// <param name="disposing">Is TRUE if the control is being disposed through a call to Dispose, FALSE if it is being disposed through finalization.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                try
                {
                    // before the control and all managed resources are disposed let the working thread finish, i.e. let the doAction routine finish...
                    KillThread();
                }
                finally
                {
                    base.Dispose(true);
                }
            }
            else
            {
                base.Dispose(false);
            }
        }
        /// <summary>
        /// Kills the worker thread. This is called before external managed resources, that are used in the thread proc or any of it's child methods, are disposed.
        /// </summary>
        private void KillThread()
        {
            // Let the thread die...
            this.threadKillEvent.Set(); // Raise thread kill event
            // Waits until ThreadProc returns. The kill event also ends a Continously run, and the
            // messages are pumped meanwhile, so a synchronous Invoke from the worker can still run.
            while (!this.thread.Join(10)) // Wait for thread to kill itself
                Application.DoEvents();

            // Release managed resources
            if (this.threadIdleEvent != null) this.threadIdleEvent.Close();
            if (this.threadKillEvent != null) this.threadKillEvent.Close();
            if (this.threadStartEvent != null) this.threadStartEvent.Close();
            if (this.threadStopEvent != null) this.threadStopEvent.Close();
        }
        #endregion

        #region Channeling events
        private void OnExecutionStarted(object sender, EventArgs e)
        {
            if (this.ExecutionStarted != null)
                this.ExecutionStarted(sender, e);
        }
        private void OnExecutionStopped(object sender, EventArgs e)
        {
            if (this.ExecutionStopped != null)
                this.ExecutionStopped(sender, e);
        }
        private void OnOneExecutionComplete(object sender, EventArgs e)
        {
            if (this.OneExecutionComplete != null)
                this.OneExecutionComplete(sender, e);
        }
        #endregion

        /// <summary>
        /// Start the execution of the thread. Only use this method if the 'Execute' method is not currently being executed, i.e. 'IdleEvent' is set. This prevents the occurence of thread synchronization conflicts.
        /// </summary>
        public void StartExecution()
        {
            // Fire up the engine - WE HAVE LIFTOFF!
            this.threadIdleEvent.Reset();
            // Reset comes before Set so a caller waiting on IdleEvent does not see the thread as
            // idle before it picks up the start signal.
            this.threadStartEvent.Set();
        }

        /// <summary>
        /// Stop the execution of the thread. By default, 'StopExecution' is called automatically after each thread action if the 'RunMode' property is set to 'RunModeType.Once'. If 'RunMode' is set to 'RunModeType.Continously' the thread action is repeated until 'StopExecution' is called explicitly.
        /// </summary>
        public void StopExecution()
        {
            threadStopEvent.Set();
        }

        /// <summary>
        /// Worker thread procedure: waits for start or kill requests and runs 'Execute' according to the run mode.
        /// </summary>
        private void ThreadProc()
        {
            WaitHandle[] waitHandles = null;

            Trace.WriteLine(String.Format("Thread gestartet:  ID = {0},  Name = '{1}'", thread.ManagedThreadId, Name));

            waitHandles = new WaitHandle[] { this.threadStartEvent, this.threadKillEvent };
            // WaitAny returns the lowest index that is signalled, so a pending start is handled
            // before a kill.
            while (WaitHandle.WaitAny(waitHandles) == 0) // Check first handle in returned 'waitHandles' array, execute if 'this.threadStartEvent' is returned. The 'threadKillEvent' is returned if the 'KillThread' method is called.
            {
                if (this.NotificationMode == NotificationModeType.Synchronous)
                    this.Invoke(this.onExecutionStarted, new object[] { this, EventArgs.Empty });
                else
                    this.BeginInvoke(this.onExecutionStarted, new object[] { this, EventArgs.Empty });

                // A stop or kill set before this check ends the run without calling Execute; in
                // Once mode the loop sets the stop itself after one pass.
                while (!this.threadStopEvent.WaitOne(0, false) && !this.threadKillEvent.WaitOne(0, false))
                {
                    this.Execute();

                    if (this.NotificationMode == NotificationModeType.Synchronous)
                        this.Invoke(this.onOneExecutionComplete, new object[] { this, EventArgs.Empty });
                    else
                        this.BeginInvoke(this.onOneExecutionComplete, new object[] { this, EventArgs.Empty });

                    if (this.runMode == RunModeType.Once)
                        this.threadStopEvent.Set();
                }

                // Idle is set before the stop notification, so a handler for ExecutionStopped sees
                // the thread as idle.
                threadIdleEvent.Set(); // Raise no longer busy event

                if (this.NotificationMode == NotificationModeType.Synchronous)
                    this.Invoke(this.onExecutionStopped, new object[] { this, EventArgs.Empty });
                else
                    this.BeginInvoke(this.onExecutionStopped, new object[] { this, EventArgs.Empty });
            }

            Trace.WriteLine(String.Format("Thread beendet:  ID = {0},  Name = '{1}'", thread.ManagedThreadId, Name));
        }
    }
}
