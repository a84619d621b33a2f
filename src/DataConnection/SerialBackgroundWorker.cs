/*
 * Reads text lines from a serial port in the background and queues them for callers. Open opens
 * the port and starts a BackgroundWorker whose loop keeps one asynchronous BaseStream read
 * outstanding at a time, guarded by AsyncReadBusy. Each completed read is decoded as ASCII,
 * appended to a carry-over string and split on the port's NewLine into complete lines that are
 * enqueued. For each line the static SerialDataReceived event is raised on the WPF dispatcher, and
 * consumers then pull lines with ReadLine. Pause and Close both cancel the worker, and the Pausing
 * and NeedToClose flags tell the completion handler which event to raise.
 */
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.IO;
using System.IO.Ports;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;

namespace StokesUI.DataConnection
{
    /// <summary>
    /// Offers the four usual exception constructors, including the serialization one.
    /// </summary>
    public class SerialDataException : Exception
    {
        public SerialDataException() : base() { }
        public SerialDataException(string message) : base(message) { }
        public SerialDataException(string message, Exception inner) : base(message, inner) { }
        protected SerialDataException(SerializationInfo info, StreamingContext context) : base(info, context) { }
    };

    /// <summary>
    /// PropertyChanged is raised only for "IsOpen", and only when the port's open state actually
    /// changes.
    /// </summary>
    public class SerialBackgroundWorker : IDisposable, INotifyPropertyChanged
    {
        public delegate void ClosedEventHandler(object sender);
        public delegate void DataReceivedEventHandler();
        public delegate void PausedEventHandler(object sender);
        public delegate void SerialWorkerCOMPortLostEventHandler(object source, EventArgs args);

        BackgroundWorker SerialWorker;
        SerialPort _SerialConnection;

        /// <summary>
        /// Holds complete lines, with the NewLine sequence stripped, until ReadLine takes them. It
        /// is concurrent because lines are added on the read-callback thread while callers dequeue
        /// on other threads.
        /// </summary>
        private ConcurrentQueue<string> ReceivingQueue;

        /// <summary>
        /// Set before the worker is cancelled so RunWorkerCompleted can tell a close from a pause.
        /// </summary>
        private bool NeedToClose = false;
        private bool Pausing = false;

        /// <summary>
        /// Target of every BeginRead, so one read delivers at most 4096 bytes.
        /// </summary>
        private byte[] LocalBuffer = new byte[4096];
        /// <summary>
        /// Keeps the text after the last NewLine, a partial line, until later bytes complete it.
        /// </summary>
        private string LocalStringBuffer = "";
        /// <summary>
        /// Cached once and shared by all instances, so no new delegate is built for each line.
        /// </summary>
        private static Action InvokeOnSerialDataReceived = new Action(() => OnSerialDataReceived());

        /// <summary>
        /// True while a BeginRead is outstanding. The worker loop starts a new read only when this
        /// is false.
        /// </summary>
        private bool AsyncReadBusy = false;

        /// <summary>
        /// 100 ms bound on ReadLine's retry loop.
        /// </summary>
        private TimeSpan ReadQueueTimeout = TimeSpan.FromSeconds(0.1);

        /// <summary>
        /// Sets up the port and the worker but opens nothing. Open starts both.
        /// </summary>
        public SerialBackgroundWorker(string PortName, int BaudRate, string NewLine)
        {
            SerialConnection = new SerialPort();
            SerialConnection.PortName = PortName;
            SerialConnection.BaudRate = BaudRate;
            SerialConnection.ReadTimeout = 500;
            SerialConnection.WriteTimeout = 500;
            SerialConnection.NewLine = NewLine;
            SerialConnection.Encoding = Encoding.ASCII;
            SerialConnection.ReadBufferSize = 32768;
            SerialConnection.WriteBufferSize = 4096;
            SerialConnection.ReceivedBytesThreshold = 1;
            ReceivingQueue = new ConcurrentQueue<string>();

            SerialWorker = new BackgroundWorker();
            SerialWorker.WorkerReportsProgress = false;
            SerialWorker.WorkerSupportsCancellation = true;
            SerialWorker.DoWork += new DoWorkEventHandler(SerialBackgroundWorker_DoWork);
            SerialWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(SerialBackgroundWorker_RunWorkerCompleted);
        }

        public string PortName
        {
            get
            {
                return SerialConnection.PortName;
            }
            set
            {
                // The port is closed and reopened around the rename because SerialPort rejects a
                // PortName change while it is open.
                bool WasOpen = SerialConnection.IsOpen;

                if (WasOpen) Close();

                SerialConnection.PortName = value;

                if (WasOpen) Open();
            }
        }

        public bool Open()
        {
            if (!SerialConnection.IsOpen)
            {
                // A failed open is shown in a message box rather than thrown. The IsOpen check
                // below then decides the result.
                try
                {
                    SerialConnection.Open();
                    OnPropertyChanged("IsOpen");
                }
                catch (Exception exp)
                {
                    MessageBox.Show("Unable to connect: " + exp.Message);
                }
            }
            if (SerialConnection.IsOpen)
            {
                // Returns true only when this call started the worker. It returns false if the
                // worker is already running, or if the port is not open, which also raises
                // COMPortLost.
                if (!SerialWorker.IsBusy)
                {
                    // Cleared so the new run begins with a fresh read.
                    AsyncReadBusy = false;
                    SerialWorker.RunWorkerAsync();
                    return true;
                }
                else return false;
            }
            else
            {
                OnComportLost();
                return false;
            }
        }

        public void Close()
        {
            // Cancellation is only requested here. The port closes at once, the worker loop then
            // stops, and RunWorkerCompleted raises Closed.
            if (SerialWorker.IsBusy)
            {
                NeedToClose = true;
                SerialWorker.CancelAsync();
            }
            CloseConnection();
        }
        private void CloseConnection()
        {
            if (SerialConnection.IsOpen)
            {
                SerialConnection.Close();
                OnPropertyChanged("IsOpen");
            }
        }

        public event ClosedEventHandler Closed;

        public bool IsOpen
        {
            get
            {
                return SerialConnection.IsOpen;
            }
        }

        public static event DataReceivedEventHandler SerialDataReceived;

        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string property)
        {
            PropertyChangedEventHandler H = PropertyChanged;
            if (H != null)
                H(this, new PropertyChangedEventArgs(property));
        }

        public bool IsPaused
        {
            get
            {
                // Also reports true before Open and after Close, whenever the worker is not
                // running.
                return !SerialWorker.IsBusy;
            }
            set
            {
                SetPause(value);
            }
        }

        /// <summary>
        /// Pausing stops the worker but leaves the port open. Resuming restarts the worker without
        /// reopening the port.
        /// </summary>
        public void SetPause(bool Pause)
        {
            if (Pause)
            {
                if (SerialWorker.IsBusy)
                {
                    Pausing = true;
                    SerialWorker.CancelAsync();
                }
            }
            else
            {
                if (!SerialWorker.IsBusy)
                {
                    SerialWorker.RunWorkerAsync();
                }
            }
        }

        private void SerialBackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Spins until cancellation is requested or the port closes. While a read is
            // outstanding, each pass does nothing.
            bool CanContinue = SerialConnection.IsOpen;
            while (CanContinue)
            {
                CheckSerialCOMQueue();
                if (SerialWorker.CancellationPending)
                {
                    CanContinue = false;
                    e.Cancel = true;
                }
                else
                    CanContinue = SerialConnection.IsOpen;
            }
        }

        private void CheckSerialCOMQueue()
        {
            if (!AsyncReadBusy)
            {
                StartAsyncRead();
            }
        }

        /// <summary>
        /// Because the event is static, its handlers fire for lines from every instance and receive
        /// no sender.
        /// </summary>
        private static void OnSerialDataReceived()
        {
            DataReceivedEventHandler H = SerialDataReceived;
            if (H != null)
            {
                H();
            }
        }

        private void StartAsyncRead()
        {
            // Set before BeginRead so the next loop pass cannot start a second read into the same
            // buffer.
            AsyncReadBusy = true;
            SerialConnection.BaseStream.BeginRead(LocalBuffer, 0, LocalBuffer.Length, new AsyncCallback(ASyncReadComplete), null);
        }

        public event SerialWorkerCOMPortLostEventHandler COMPortLost;

        /// <summary>
        /// EndRead gives the byte count, and exactly that many bytes are copied out. The flag is
        /// cleared only after the lines are split, so LocalBuffer is not refilled while still in
        /// use. After an IOException the flag stays set and no further reads start until Open
        /// resets it.
        /// </summary>
        private void ASyncReadComplete(IAsyncResult ar)
        {
            if (SerialConnection.IsOpen)
            {
                try
                {
                    var BytesRead = SerialConnection.BaseStream.EndRead(ar);
                    var LocalBufferCopy = new byte[BytesRead];
                    System.Buffer.BlockCopy(LocalBuffer, 0, LocalBufferCopy, 0, BytesRead);
                    CopyAndCheckBuffer(LocalBufferCopy);
                    AsyncReadBusy = false;
                }
                catch (IOException)
                {
                    OnComportLost();
                }
            }
            else
            {
                MessageBox.Show("Comport already connected."); 
            }
        }

        protected virtual void OnComportLost()
        {
            if (COMPortLost != null)
            {
                COMPortLost(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Example with NewLine "\r\n": the buffer holds "12\r\n3", so "12" is enqueued and "3" is
        /// kept; a later "4\r\n" makes "34\r\n", so "34" is enqueued and the buffer is left empty.
        /// </summary>
        private void CopyAndCheckBuffer(byte[] received)
        {
            string Processed = Encoding.ASCII.GetString(received);
            LocalStringBuffer += Processed;
            while (LocalStringBuffer.Contains(SerialConnection.NewLine))
            {
                int LineEndsAt = LocalStringBuffer.IndexOf(SerialConnection.NewLine);
                string Line = LocalStringBuffer.Substring(0, LineEndsAt);
                LocalStringBuffer = LocalStringBuffer.Remove(0, LineEndsAt + SerialConnection.NewLine.Length);

                ReceivingQueue.Enqueue(Line);
                // Invoke blocks the read callback until the UI thread has run the handlers, once
                // per line.
                Application.Current.Dispatcher.Invoke(InvokeOnSerialDataReceived);
            }
        }

        private void SerialBackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A read still outstanding on an open port (a pause) clears the flag itself when it
            // completes, so a resume starts no second read; on a closed port none is left.
            if (!SerialConnection.IsOpen) AsyncReadBusy = false;
            if (e.Error != null)
            {
                throw e.Error;
            }
            // Pausing is reset before Paused is raised, so a handler may pause again.
            if (Pausing)
            {
                Pausing = false;
                PausedEventHandler H = Paused;
                if (H != null)
                {
                    H(this);
                }
            }
            // Close closes the port directly, so a port open here was reopened (a new PortName)
            // while this worker stopped, and reading starts again on it.
            if (NeedToClose)
            {
                // Cleared first so a reopen started below is not treated as another close.
                NeedToClose = false;
                if (SerialConnection.IsOpen)
                {
                    Open();
                }
                ClosedEventHandler H = Closed;
                if (H != null)
                {
                    H(this);
                }
            }
        }


        public event PausedEventHandler Paused;

        public SerialPort SerialConnection
        {
            get { return _SerialConnection; }
            private set { _SerialConnection = value; }
        }

        /// <summary>
        /// SerialPort appends the port's NewLine. A write that stalls longer than the 500 ms
        /// WriteTimeout throws.
        /// </summary>
        public bool WriteLine(string Command)
        {
            if (SerialConnection.IsOpen)
            {
                SerialConnection.WriteLine(Command);
                return true;
            }
            else
            {
                OnComportLost();
                return false;
            }
        }

        /// <summary>
        /// Snapshot only; another thread may dequeue or enqueue right after.
        /// </summary>
        public bool ReadLineAvailable
        {
            get
            {
                return !ReceivingQueue.IsEmpty;
            }
        }

        public int ReadLinesAvailable
        {
            get
            {
                return ReceivingQueue.Count;
            }
        }

        /// <summary>
        /// Returns true with the oldest line in ReadLine. When the queue is empty on entry, the
        /// loop never runs, false is returned at once and ReadLine keeps its old value.
        /// </summary>
        public bool ReadLine(ref string ReadLine)
        {
            DateTime StartTime = DateTime.Now;

            while (!ReceivingQueue.IsEmpty)
            {
                var DequeueResult = ReceivingQueue.TryDequeue(out ReadLine);
                if (DequeueResult)
                    return DequeueResult;

                if (StartTime - DateTime.Now > ReadQueueTimeout)
                {
                    return false; 
                }
            }
            return false;
        }

        /// <summary>
        /// The port is closed and disposed before the worker is cancelled, so the loop sees the
        /// closed port and stops.
        /// </summary>
        public void Dispose()
        {
            if (SerialConnection.IsOpen)
                SerialConnection.Close();
            SerialConnection.Dispose();

            if (SerialWorker.IsBusy)
                SerialWorker.CancelAsync();
            SerialWorker.Dispose();
        }
    }
}
