/*
 * Wraps a native device library handle in a disposable object that raises a DataReceived event on
 * a UI thread. The constructor creates the native handle and starts a background thread that keeps
 * waiting for data through the native library. Each successful wait is marshalled with BeginInvoke
 * onto the thread of mControl, which is a shared hidden form unless ParentControl supplies another
 * control. Properties and methods pass the handle straight to native calls and turn some native
 * result codes into exceptions. Disconnect and Dispose stop the worker thread before the handle is
 * disconnected or destroyed, because the thread uses the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace BravaTo
{
    public class Device : IDisposable
    {
        /// <summary>
        /// Callback shape taking a UInt32 level value; the parameterless VoidDelegate below is the
        /// form handed to BeginInvoke.
        /// </summary>
        private delegate void DataReceivedDelegate( UInt32 aDataLevels);
        private delegate void VoidDelegate();

        public delegate void DataReceivedEventHandler(object sender, EventArgs e);
        public event DataReceivedEventHandler DataReceived;

        #region Native functions

        [DllImport("ZalneviaTech.dll")]
        private static extern IntPtr ZalneviaCreate();

        [DllImport("ZalneviaTech.dll")]
        private static extern void ZalneviaDestroy( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaGetConnected( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaGetConfigurationModified( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern UInt64 ZalneviaGetRecordSize( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern UInt64 ZalneviaGetCurrentRecordIndex( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaGetRecording( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern UInt32 ZalneviaGetMaxRecordFileSize();

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaSetBoolProperty( IntPtr aZalneviaHandle, UInt32 aId, UInt32 aIndex, byte aValue);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaSetProperty( IntPtr aZalneviaHandle, UInt32 aId, UInt32 aIndex, double aValue);

        [DllImport("ZalneviaTech.dll")]
        private static extern void ZalneviaDisconnect( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaStopDataTransfer( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaWriteConfiguration( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaRestoreConfiguration( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaStopRecording( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaStepForward( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaStepBackward( IntPtr aZalneviaHandle);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaMoveRecordTo( IntPtr aZalneviaHandle, UInt32 aIndex);

        [DllImport("ZalneviaTech.dll")]
        private static extern int ZalneviaWaitForData( IntPtr aZalneviaHandle, UInt32 aTimeout);

        #endregion Native functions

        #region Private fields

        /// <summary>
        /// Shared by all instances and created by the first constructor, so the thread that built
        /// the first Device owns it and must pump messages for BeginInvoke to deliver events.
        /// </summary>
        private static Form sDummyWindow;
        /// <summary>
        /// Keeps mCallbackDelegate reachable so the garbage collector cannot reclaim it while the
        /// handle is allocated; it is freed in ReleaseResources.
        /// </summary>
        private GCHandle mCallbackHandle;
        private DataReceivedDelegate mCallbackDelegate;
        private VoidDelegate mPingerDelegate;
        /// <summary>
        /// Parameterless target for BeginInvoke, bound to the OnDataReceived overload that raises
        /// the event.
        /// </summary>
        private VoidDelegate mDataReceivedDelegate;
        private IntPtr mZalneviaHandle;
        private Thread mThread;
        private Control mControl;
        /// <summary>
        /// Loop flag for WaitNewData, set true when the thread starts and cleared only when a wait
        /// returns nonzero.
        /// </summary>
        private bool mIsThreadRunning;

        #endregion Private fields

        #region Constructor

        public Device()
        {
            if (sDummyWindow == null)
            {
                sDummyWindow = new Form();

                // Showing the form forces its window handle to exist, which InvokeRequired and
                // BeginInvoke depend on; starting minimized and hiding at once keeps it off
                // screen.
                sDummyWindow.WindowState = FormWindowState.Minimized;

                sDummyWindow.Show();

                sDummyWindow.Hide();
            }

            mControl = sDummyWindow;
            mCallbackDelegate = new DataReceivedDelegate(OnDataReceived);
            mCallbackHandle = GCHandle.Alloc( mCallbackDelegate);

            mDataReceivedDelegate = new VoidDelegate(OnDataReceived);

            // The handle is created before the thread starts because WaitNewData passes it to
            // ZalneviaWaitForData on its first iteration.
            mZalneviaHandle = ZalneviaCreate();

            mThread = new Thread(WaitNewData);
            mThread.Start();
        }

        #endregion Constructor

        #region Destructor

        private void ReleaseResources()
        {
            // Stopping the thread first keeps it from calling into the handle or reading mControl
            // after they are cleared below.
            if (mThread != null && mThread.IsAlive)
            {
                mThread.Abort();
                // The abort is raised only once the thread leaves the native wait, so it is awaited.
                mThread.Join();
            }

            mControl = null;

            // The native handle is destroyed last, after the thread that uses it has been stopped,
            // and only once.
            if (mZalneviaHandle != IntPtr.Zero)
                ZalneviaDestroy(mZalneviaHandle);
            mZalneviaHandle = IntPtr.Zero;

            if (mCallbackHandle.IsAllocated)
                mCallbackHandle.Free();
        }

        /// <summary>
        /// Resources are released only when the argument is true. A second Dispose finds the thread
        /// stopped, the handle zero and the GCHandle freed, so it repeats no native call.
        /// </summary>
        protected virtual void Dispose(bool aDisposing)
        {
            if (aDisposing)
            {
                ReleaseResources();
            }
        }

        #endregion Destructor

        #region Public properties

        public Control ParentControl
        {
            get
            {
                return mControl;
            }
            set
            {
                // Null restores the shared hidden form, so this setter never leaves mControl null
                // for the worker loop to call InvokeRequired on.
                if (value != null)
                    mControl = value;
                else
                    mControl = Device.sDummyWindow;
            }
        }

        /// <summary>
        /// For this and the other flag properties, a native result of 0 maps to true and any other
        /// value to false.
        /// </summary>
        public bool Connected
        {
            get { return ZalneviaGetConnected(mZalneviaHandle) == 0; }
        }

        public bool ConfigurationModified
        {
            get { return ZalneviaGetConfigurationModified(mZalneviaHandle) == 0; }
        }

        public ulong RecordSize
        {
            get { return ZalneviaGetRecordSize(mZalneviaHandle); }
        }

        public ulong CurrentRecordIndex
        {
            get { return ZalneviaGetCurrentRecordIndex(mZalneviaHandle); }
        }

        public bool Recording
        {
            get { return ZalneviaGetRecording(mZalneviaHandle) == 0; }
        }

        /// <summary>
        /// Static native call that does not use the instance handle.
        /// </summary>
        public uint MaxRecordFileSize
        {
            get { return ZalneviaGetMaxRecordFileSize(); }
        }
        #endregion Public properties

        #region Public methods

        public void SetProperty(Properties aId, uint aIndex, bool aValue)
        {
            int lError;

            // The bool crosses as a byte, 1 for true and 0 for false.
            lError = ZalneviaSetBoolProperty(mZalneviaHandle, (uint)aId, aIndex, (byte)(aValue ? 1 : 0));

            // Only -3, -2 and -10 raise exceptions; any other result, including other negative
            // codes, returns normally.
            if (lError == -3)
                throw new InvalidOperationException();
            else if (lError == -2)
                throw new ArgumentException();
            else if (lError == -10)
                throw new AccessViolationException();
        }

        /// <summary>
        /// Same error mapping as the bool overload, with the value passed as a double.
        /// </summary>
        public void SetProperty( Properties aId, uint aIndex, double aValue)
        {
            int lError;

            lError = ZalneviaSetProperty(mZalneviaHandle, (UInt32)aId, aIndex, aValue);

            if (lError==-3)
                throw new InvalidOperationException();
            else if (lError == -2)
                throw new ArgumentException();
            else if (lError == -10)
                throw new AccessViolationException();
        }

        public void Disconnect()
        {
            // The worker is stopped before the native disconnect, and no method in this class
            // starts it again, so DataReceived no longer fires after this call.
            if (mThread != null && mThread.IsAlive)
            {
                mThread.Abort();
                mThread.Join();
            }

            ZalneviaDisconnect(mZalneviaHandle);
        }

        public void StopDataTransfer()
        {
            // Here and in the three methods below, only -3 is treated as failure; other results
            // are ignored.
            if (-3 == ZalneviaStopDataTransfer(mZalneviaHandle))
                throw new InvalidOperationException();
        }

        public void WriteConfiguration()
        {
            if (-3 == ZalneviaWriteConfiguration(mZalneviaHandle))
                throw new InvalidOperationException();
        }

        public void RestoreConfiguration()
        {
            if (-3 == ZalneviaRestoreConfiguration(mZalneviaHandle))
                throw new InvalidOperationException();
        }

        public void StopRecording()
        {
            if (-3 == ZalneviaStopRecording(mZalneviaHandle))
                throw new InvalidOperationException();
        }

        public bool StepForward()
        {
            // Only -6 throws; any other result, including other nonzero codes, returns true, as
            // does StepBackward.
            if (-6 == ZalneviaStepForward(mZalneviaHandle))
                throw new InvalidOperationException();
            return true;
        }

        public bool StepBackward()
        {
            if (-6 == ZalneviaStepBackward( mZalneviaHandle))
                throw new InvalidOperationException();
            return true;
        }

        public void MoveRecordTo(UInt64 aIndex)
        {
            // The index is cut to its low 32 bits, so 4294967297 (2^32 + 1) moves to record 1; any
            // nonzero native result throws.
            if (0 != ZalneviaMoveRecordTo( mZalneviaHandle, (UInt32)aIndex ))
                throw new InvalidOperationException();
        }

        #endregion Public methods

        #region Private methods

        /// <summary>
        /// Marshals like WaitNewData: queued asynchronously on mControl's thread when called from
        /// another thread, run directly otherwise; the level argument does not reach subscribers.
        /// </summary>
        private void OnDataReceived(UInt32 aDataLevels)
        {
            if (mControl.InvokeRequired)
            {
                mControl.BeginInvoke(mDataReceivedDelegate);
            }
            else
            {
                OnDataReceived();
            }
        }

        private void OnDataReceived()
        {
            // Copying the event to a local means a subscriber removed on another thread after the
            // null check cannot make the call fail on null.
            DataReceivedEventHandler lHandler = DataReceived;

            if (lHandler != null)
                lHandler(this, new EventArgs());
        }

        private void WaitNewData()
        {
            int lResult;

            mIsThreadRunning = true;

            while (mIsThreadRunning)
            {
                // Blocks in native code with a timeout argument of 10000; a result of 0 is taken
                // as data arrived.
                lResult = ZalneviaWaitForData(mZalneviaHandle, 10000 );

                // Any nonzero result ends the loop and with it the thread.
                if (lResult != 0)
                {
                    mIsThreadRunning = false;
                }
                else
                {
                    // Invoke in the GUI thread
                    if (mControl.InvokeRequired)
                    {
                        // BeginInvoke queues the event without blocking, so the loop goes back to
                        // waiting while the UI thread raises it.
                        mControl.BeginInvoke(mDataReceivedDelegate);
                    }
                    else
                    {
                        OnDataReceived();
                    }
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);

            // Everything was released above, so the finalizer run is suppressed.
            GC.SuppressFinalize(this);
        }

        #endregion Private methods
    }
}
