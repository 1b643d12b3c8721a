#define TRACE

using System;
using System.Threading;
using System.Diagnostics;

namespace System.Threading
{
    /// <summary>
    /// CustomThread beschreibt den generischen Thread für jede Art von
    /// Funktion/Prozedur, die nebenläufig berechnet werden soll.
    /// </summary>
    public abstract class CustomThread : IDisposable
    {
        // Implementation

        /// <summary>Namens-Zeichenkette der CustomThread, die etwa zu Debug-Zwecken als Identifikation verwendet wird.</summary>
        private string name;
        /// <summary>Ausführungs-Thread der CustomThread.</summary>
        private Thread thread;
        /// <summary>AutoReset-Event-Objekt zur Signalisierung von Start der CustomThread-Thread-Ausführung.</summary>
        private AutoResetEvent threadStartEvent;
        /// <summary>AutoReset-Event-Objekt zur Signalisierung von erstem Stopp der CustomThread-Thread-Ausführung.</summary>
        private AutoResetEvent threadStopEvent;
        /// <summary>Manuelles Reset-Event-Objekt um die CustomThread-Thread-Ausführung final zu stoppen.</summary>
        private ManualResetEvent threadKillEvent;
        /// <summary>Manuelles Reset-Event-Objekt, um anzuzeigen, ob die CustomThread-Thread-Ausführung
        /// momentan im Leerlauf (Idle) ist.</summary>
        private ManualResetEvent threadIdleEvent;

        /// <summary>
        /// Gibt an, ob die Execute()-Methode einmalig oder wiederholt ausgeführt wird.
        /// </summary>
        private CustomThread.RunModeType runMode;

        /// <summary>Event-Handler zur Ausführung von OnThreadCreate()-Event-Nachbehandlung.</summary>
        private EventHandler onThreadCreate;
        /// <summary>Event-Handler zur Ausführung von OnThreadDestroy()-Event-Nachbehandlung.</summary>
        private EventHandler onThreadDestroy;
        /// <summary>Event-Handler zur Ausführung von OnExecutionStarted()-Event-Nachbehandlung.</summary>
        private EventHandler onExecutionStarted;
        /// <summary>Event-Handler zur Ausführung von OnExecutionStopped()-Event-Nachbehandlung.</summary>
        private EventHandler onExecutionStopped;
        /// <summary>Event-Handler zur Ausführung von OnOneExecutionComplete()-Event-Nachbehandlung.</summary>
        private EventHandler onOneExecutionComplete;



        /// <summary>
        /// Die abstrakte Execute()-Methode muss von den konkreten CustumThreads (Threads, die von dieser Basisklasse
        /// abgeleitet sind) implementiert werden. Dort befindet sich der auszuführende Code/Berechnung.
        /// </summary>
        protected abstract void Execute();


        /// <summary>Event, das aufgerufen wird, wenn der CustomThread-Thread angelegt wurde.</summary>
        public event EventHandler ThreadCreate;
        /// <summary>Event, das aufgerufen wird, wenn der CustomThread-Thread zerstört wurde.</summary>
        public event EventHandler ThreadDestroy;
        /// <summary>Event, das aufgerufen wird, wenn der CustomThread-Thread die Execute()-Methode ausführt.</summary>
        public event EventHandler ExecutionStarted;
        /// <summary>Event, das aufgerufen wird, wenn der CustomThread-Thread die Execute()-Methode beendet.</summary>
        public event EventHandler ExecutionStopped;
        /// <summary>Event, das nach Berechnung jedes Ausführungsschritt von der CustomThread-Thread-
        /// Execute()-Methode aufgerufen wird.</summary>
        public event EventHandler OneExecutionComplete;



        /// <summary>
        /// Enumeration, die zur Differenzierung der Ausführung der Execute()-Methode verwendet wird.
        /// Nämlich die einfache Ausführung, oder die wiederholte Ausführung.
        /// </summary>
        public enum RunModeType
        {
            /// <summary>Der Normalfall, wenn reguläre, einfache/einmalige Ausführung der Execute-Methode gewünscht ist.</summary>
            Once,
            /// <summary>Periodische Wiederholung der Ausführung der Execute-Methode.</summary>
            Continously
        }


        /// <summary>
        /// Eigenschaf zur Erfragung des Ausführungs-Modus.
        /// </summary>
        public RunModeType RunMode
        {
            // Read-access to private member
            get
            {
                return this.runMode;
            }

            // Write-access to private member
            set
            {
                this.runMode = value;
            }
        }


        /// <summary>
        /// Eigenschaft zur Erfragung des Namens der CustomThread.
        /// </summary>
        public string Name
        {
            // Read-access to private member

            get
            {
                return this.name;
            }
        }


        /// <summary>
        /// Eigenschaft zur Erfragung des IdleEvent-Synchronisations-Objekts.
        /// </summary>
        public ManualResetEvent IdleEvent
        {
            // Read-access to private member

            get
            {
                return this.threadIdleEvent;
            }
        }


        /// <summary>
        /// Konstruktor der CustomThread-Klasse, erzeugt ein CustomThread-Objekt.
        /// Der zugehörige Thread wird sofort gestartet und wartet auf den Aufruf von StartExecution().
        /// </summary>
        public CustomThread(string threadName)
            : base()
        {
            // The worker starts right here and sits idle in ThreadProc until StartExecution. Every
            // CustomThread therefore owns a live thread from construction on and must be disposed
            // to end it.
            ThreadStart ts;

            // Once is the default, so Execute runs a single time per StartExecution unless RunMode
            // is changed first.
            runMode = RunModeType.Once;

            name = threadName;

            // Event-Handler-Objekte zu den Event-Handlern instanziieren
            onThreadCreate = new EventHandler(this.OnThreadCreate);
            onThreadDestroy = new EventHandler(this.OnThreadDestroy);
            onExecutionStarted = new EventHandler(this.OnExecutionStarted);
            onExecutionStopped = new EventHandler(this.OnExecutionStopped);
            onOneExecutionComplete = new EventHandler(this.OnOneExecutionComplete);


            // Event-Synchronisation-Objekt fuer schnelle Enschaidung zwischen Lauf- und
            // Leerlaufzustand des Threads bereitstellen und initial auf "Leerlauf" setzen
            threadIdleEvent = new ManualResetEvent(true);
            // Event-Synchronisation-Objekt zum Töten (beenden) des Threads bereitstellen
            threadKillEvent = new ManualResetEvent(false);
            // Event-Synchronisation-Objekt zum Starten des Threads bereitstellen
            threadStartEvent = new AutoResetEvent(false);
            // Event-Synchronisation-Objekt zum Stoppen des Threads bereitstellen
            threadStopEvent = new AutoResetEvent(false);

            // ThreadStart-Delegate zuweisen, umzu definieren, welche Methode nach Start des Threads
            // ausgeführt werden soll
            ts = new ThreadStart(this.ThreadProc);
            // Thread instanziieren, die Berechnung beginnt erst nach explizitem Start ("StartExecution")
            thread = new Thread(ts);

            // Thread starten
            thread.Start();
        }




        /// <summary>
        /// Beendet den CustomThread-Thread und gibt die Synchronisationsobjekte frei.
        /// </summary>
        private void DestroyThread()
        {
            // Thread beenden
            threadKillEvent.Set();
            // Join must come before the events are disposed, because the worker still waits on
            // them. The kill event also ends a Continously run after its current Execute.
            thread.Join();

            // Speicher der Synchronisationsobjekte löschen
            if (threadIdleEvent != null)
            {
                threadIdleEvent.Dispose();
            }
            if (threadKillEvent != null)
            {
                threadKillEvent.Dispose();
            }
            if (threadStartEvent != null)
            {
                threadStartEvent.Dispose();
            }
            if (threadStopEvent != null)
            {
                threadStopEvent.Dispose();
            }
        }




        /// <summary>
        /// Event-Handler-Methode, die das ThreadCreate-Event auslöst, sofern es abonniert ist.
        /// </summary>
        private void OnThreadCreate(object sender, EventArgs e)
        {
            EventHandler handler = ThreadCreate;
            if (handler != null)
            {
                handler(sender, e);
            }
        }



        /// <summary>
        /// Event-Handler-Methode, die das ThreadDestroy-Event auslöst, sofern es abonniert ist.
        /// </summary>
        private void OnThreadDestroy(object sender, EventArgs e)
        {
            EventHandler handler = ThreadDestroy;
            if (handler != null)
            {
                handler(sender, e);
            }
        }



        /// <summary>
        /// Event-Handler-Methode, die das ExecutionStarted-Event auslöst, sofern es abonniert ist.
        /// </summary>
        private void OnExecutionStarted(object sender, EventArgs e)
        {
            EventHandler handler = ExecutionStarted;
            if (handler != null)
            {
                handler(sender, e);
            }
        }



        /// <summary>
        /// Event-Handler-Methode, die das ExecutionStopped-Event auslöst, sofern es abonniert ist.
        /// </summary>
        private void OnExecutionStopped(object sender, EventArgs e)
        {
            EventHandler handler = ExecutionStopped;
            if (handler != null)
            {
                handler(sender, e);
            }
        }



        /// <summary>
        /// Event-Handler-Methode, die das OneExecutionComplete-Event auslöst, sofern es abonniert ist.
        /// </summary>
        private void OnOneExecutionComplete(object sender, EventArgs e)
        {
            EventHandler handler = OneExecutionComplete;
            if (handler != null)
            {
                handler(sender, e);
            }
        }




        /// <summary>
        /// Startet die Ausführung der Execute()-Emthode im CustomThread-Thread.
        /// </summary>
        public void StartExecution()
        {
            // Idle is reset before start is signalled. A caller waiting on IdleEvent straight
            // after this call then waits for the run to finish and cannot see the idle state left
            // from before.
            threadIdleEvent.Reset();
            threadStartEvent.Set();
        }



        /// <summary>Stoppt die Ausführung der Execute()-Emthode im CustomThread-Thread.</summary>
        public void StopExecution()
        {
            // This is an AutoResetEvent, so the signal stays set until the worker consumes it. A
            // call made while idle ends the next run before Execute is called at all.
            threadStopEvent.Set();
        }



        
        /// <summary>Methode zur Ausführung des CustomThread-Threads.</summary>
        private void ThreadProc()
        {
            // All On... events are raised on this worker thread, so subscribers that touch
            // controls must marshal to their own thread.
            WaitHandle[] syncArray = null;

            // Versende Notification, dass Thread angelsegt wurde - Leerlauf ist "true".
            Trace.WriteLine(string.Format("Thread gestartet:  ID = {0},  Name = '{1}'",
                thread.ManagedThreadId, Name));

            // Thread-Gestartet-Event senden, um etwa Meldung in GUI anzuzeigen
            OnThreadCreate(this, EventArgs.Empty);


            // Da zwei separate Events zur Thread-Synchronisation benutzt werden, Auswahlfeld
            // erstellen
            syncArray = new WaitHandle[] { threadStartEvent, threadKillEvent };

            // Basis-Threads-Methode mit Threadsynchronisation zu erfolgter Ausführung 
            while (WaitHandle.WaitAny(syncArray) == 0)
            {
                // Execution-Gestartet-Event senden, um etwa Meldung in GUI anzuzeigen
                OnExecutionStarted(this, EventArgs.Empty);

                // A zero timeout only polls the event, so Execute calls follow each other without
                // delay. A successful poll also consumes the auto-reset signal. The kill event
                // ends the run as well.
                while (!threadStopEvent.WaitOne(0, false) && !threadKillEvent.WaitOne(0, false))
                {
                    // Abgeleitete Execute-Methode ausführen
                    Execute();

                    // Benutzerdefinierte Event-Nachbehandlung, die nach jeder Berechnung eines
                    // Einzelergebnisses (etwa Fortschrittsbalken-Inkrementierung) durchgeführt wird
                    OnOneExecutionComplete(this, EventArgs.Empty);

                    // In Once mode the thread signals itself, so the next poll leaves the loop
                    // after exactly one Execute.
                    if (runMode == RunModeType.Once)
                    {
                        threadStopEvent.Set();
                    }
                }

                // Idle-Event auf signalisiert setzen - Berechnung ist abgeschlossen
                threadIdleEvent.Set();


                // Execution-Gestoppt-Event senden, um etwa Meldung in GUI anzuzeigen
                OnExecutionStopped(this, EventArgs.Empty);
            }


            // Thread-Gestoppt-Event senden, um etwa Meldung in GUI anzuzeigen
            OnThreadDestroy(this, EventArgs.Empty);

            // Versende Notification, dass Thread dezstrukt wurde
            Trace.WriteLine(string.Format("Thread beendet:  ID = {0},  Name = '{1}'",
                thread.ManagedThreadId, Name));
        }




#region IDisposable Member

        /// <summary>
        /// Gibt die Ressourcen des Objekts frei (Thread und Synchronisationsobjekte).
        /// </summary>
        /// <param name="disposing">true, wenn die Freigabe explizit über Dispose() erfolgt.</param>
        protected virtual void Dispose(bool disposing)
        {
            // There is no finalizer in this class, so the false path releases nothing and the
            // thread and events are freed only through Dispose().
            if (disposing)
            {
                DestroyThread();
            }
        }



        /// <summary>
        /// Öffentliche Methode, die den Thread beendet und alle Ressourcen freigibt.
        /// </summary>
        public void Dispose()
        {
            // Ressourcen freigeben und den GC darauf hinweisen, dass keine weitere
            // Finalisierung nötig ist.
            Dispose(true);
            // This only has an effect if a derived class adds a finalizer.
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
