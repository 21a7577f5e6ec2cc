/*
 * Exercises Device with xUnit facts, most of which open their device in a using block so it is
 * disposed even when an assertion fails. The facts cover the state read on open, the thread and
 * growth of DataReceived, record navigation and its bounds, property writes and the exceptions
 * they map to, configuration write and restore, and the stop, disconnect and dispose calls. Waits
 * for data are bounded loops of five seconds, so a device that sends nothing fails an assertion
 * instead of hanging the run.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using BravaTo;
using Xunit;

namespace BravaTo.Tests
{
    public class DeviceTests
    {
        [Fact]
        public void OpenReadsTheDeviceState()
        {
            using (Device lDevice = new Device())
            {
                Assert.True(lDevice.Connected);
                Assert.True(lDevice.Recording);
                Assert.False(lDevice.ConfigurationModified);
                Assert.Equal(0UL, lDevice.CurrentRecordIndex);
            }
        }

        [Fact]
        public void DataReceivedIsRaisedOnTheParentControlThread()
        {
            using (Form lForm = new Form())
            using (Device lDevice = new Device())
            {
                int lTestThread = Thread.CurrentThread.ManagedThreadId;
                int lCalls = 0;
                bool lAllOnTestThread = true;
                ulong lFirstSize = 0;
                Stopwatch lWatch = Stopwatch.StartNew();

                // The handler runs only while this thread pumps messages, so the loop below calls
                // DoEvents; without it lCalls would stay below 2 and the wait would run out.
                lForm.Show();
                lDevice.ParentControl = lForm;
                lDevice.DataReceived += (aSender, aArgs) =>
                {
                    lAllOnTestThread &= Thread.CurrentThread.ManagedThreadId == lTestThread;
                    if (++lCalls == 1)
                        lFirstSize = lDevice.RecordSize;
                };
                // Stops after two events or five seconds, whichever comes first; two calls are
                // needed so RecordSize can be compared with the size read on the first one.
                while (lCalls < 2 && lWatch.ElapsedMilliseconds < 5000)
                {
                    Application.DoEvents();
                    Thread.Sleep(10);
                }

                Assert.True(lCalls >= 2);
                Assert.True(lAllOnTestThread);
                Assert.True(lDevice.RecordSize > lFirstSize);

                // Assigning null is expected to leave a parent control set rather than clear the
                // property.
                lDevice.ParentControl = null;
                Assert.NotNull(lDevice.ParentControl);
            }
        }

        [Fact]
        public void StepAndMoveThroughTheRecords()
        {
            using (Device lDevice = new Device())
            {
                Stopwatch lWatch = Stopwatch.StartNew();

                // Waits up to five seconds for at least three records so indices 0 to 2 exist,
                // then stops recording before the navigation is checked.
                while (lDevice.RecordSize < 3 && lWatch.ElapsedMilliseconds < 5000)
                    Thread.Sleep(20);
                lDevice.StopRecording();

                lDevice.MoveRecordTo(1);
                Assert.Equal(1UL, lDevice.CurrentRecordIndex);
                Assert.True(lDevice.StepForward());
                Assert.Equal(2UL, lDevice.CurrentRecordIndex);
                Assert.True(lDevice.StepBackward());
                Assert.Equal(1UL, lDevice.CurrentRecordIndex);

                lDevice.MoveRecordTo(0);
                // At index 0 StepBackward throws rather than returning false; at the last index,
                // RecordSize - 1, StepForward does the same, and an index equal to RecordSize is
                // out of range.
                Assert.Throws<InvalidOperationException>(() => lDevice.StepBackward());
                lDevice.MoveRecordTo(lDevice.RecordSize - 1);
                Assert.Throws<InvalidOperationException>(() => lDevice.StepForward());
                Assert.Throws<InvalidOperationException>(() => lDevice.MoveRecordTo(lDevice.RecordSize));

                // 4294967297 is 2^32 + 1; the test expects only the low 32 bits to be used, so the
                // index becomes 1.
                lDevice.MoveRecordTo(4294967297);
                Assert.Equal(1UL, lDevice.CurrentRecordIndex);
            }
        }

        [Fact]
        public void DisposeWhileWaitingForDataReturns()
        {
            Device lDevice = new Device();
            // Dispose runs on a second thread 50 ms after construction, while the device waits for
            // data; Join must succeed within five seconds, and a new device must then connect.
            Thread lDisposer = new Thread(lDevice.Dispose);

            Thread.Sleep(50);
            lDisposer.Start();
            Assert.True(lDisposer.Join(5000));
            using (Device lNext = new Device())
            {
                Assert.True(lNext.Connected);
            }
        }

        [Fact]
        public void SetPropertyStoresValidValuesAndMapsDriverErrors()
        {
            using (Device lDevice = new Device())
            {
                // While recording, both the bool and the double overload throw
                // AccessViolationException; after StopRecording the same kind of write succeeds
                // and sets ConfigurationModified.
                Assert.Throws<AccessViolationException>(() => lDevice.SetProperty((Properties)1, 0, true));
                Assert.Throws<AccessViolationException>(() => lDevice.SetProperty((Properties)1, 0, 2.5));
                lDevice.StopRecording();

                lDevice.SetProperty((Properties)1, 3, true);
                Assert.True(lDevice.ConfigurationModified);
                lDevice.WriteConfiguration();
                lDevice.SetProperty((Properties)7, 2, 2.5);
                Assert.True(lDevice.ConfigurationModified);

                // Property id 8 and index 4 are rejected with ArgumentException, while id 7 and
                // index 3 were accepted above.
                Assert.Throws<ArgumentException>(() => lDevice.SetProperty((Properties)8, 0, true));
                Assert.Throws<ArgumentException>(() => lDevice.SetProperty((Properties)0, 4, 2.5));

                lDevice.Disconnect();
                // Once disconnected, the writes throw InvalidOperationException instead of
                // AccessViolationException.
                Assert.Throws<InvalidOperationException>(() => lDevice.SetProperty((Properties)1, 0, true));
                Assert.Throws<InvalidOperationException>(() => lDevice.SetProperty((Properties)1, 0, 2.5));
            }
        }

        [Fact]
        public void WriteAndRestoreConfigurationClearModified()
        {
            using (Device lDevice = new Device())
            {
                lDevice.StopRecording();
                lDevice.SetProperty((Properties)2, 1, 4.0);
                lDevice.WriteConfiguration();
                Assert.False(lDevice.ConfigurationModified);
                lDevice.SetProperty((Properties)2, 1, 5.0);
                lDevice.RestoreConfiguration();
                Assert.False(lDevice.ConfigurationModified);

                lDevice.Disconnect();
                Assert.Throws<InvalidOperationException>(() => lDevice.WriteConfiguration());
                Assert.Throws<InvalidOperationException>(() => lDevice.RestoreConfiguration());
            }
        }

        [Fact]
        public void StopEndsRecordingAndDataTransferOnce()
        {
            using (Device lDevice = new Device())
            {
                lDevice.StopRecording();
                Assert.False(lDevice.Recording);
                // A second StopRecording or StopDataTransfer throws InvalidOperationException, so
                // each can be called once per session.
                Assert.Throws<InvalidOperationException>(() => lDevice.StopRecording());

                lDevice.StopDataTransfer();
                Assert.Throws<InvalidOperationException>(() => lDevice.StopDataTransfer());
            }
        }

        [Fact]
        public void DisconnectEndsTheConnection()
        {
            using (Device lDevice = new Device())
            {
                lDevice.Disconnect();
                Assert.False(lDevice.Connected);
                // Dispose is called here after Disconnect and again by the using block, so both
                // calls are expected to return without throwing.
                lDevice.Dispose();
            }
        }
    }
}
