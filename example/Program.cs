/*
 * Runs a device through one session: prints its state, pumps a message loop until five data events
 * arrive, tries a property write while still recording, stops recording to change, restore and
 * write the configuration, steps through the records, then stops the transfer and disconnects. The
 * event handler and Main share the lEvents counter, and the configuration changes come after
 * StopRecording because the tests expect writes made while recording to fail.
 */
using System;
using System.Windows.Forms;
using BravaTo;

namespace BravaTo.Example
{
    /// <summary>
    /// Opens a device, receives five data events, changes its configuration, moves through its
    /// records, then stops and disconnects it.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            using (Device lDevice = new Device())
            {
                int lEvents = 0;

                Console.WriteLine("Connected: {0}, Recording: {1}, RecordSize: {2}, MaxRecordFileSize: {3}",
                    lDevice.Connected, lDevice.Recording, lDevice.RecordSize, lDevice.MaxRecordFileSize);

                // The events arrive on this thread, the one that created the device, while it runs
                // a message loop.
                lDevice.DataReceived += (aSender, aArgs) =>
                {
                    Console.WriteLine("DataReceived, RecordSize: {0}", lDevice.RecordSize);
                    // The handler shares lEvents with Main; on the fifth event ExitThread ends the
                    // loop started by Application.Run, so Main continues while the device is still
                    // recording.
                    if (++lEvents == 5)
                        Application.ExitThread();
                };
                Application.Run();

                try
                {
                    // The device is still recording here, so this write is expected to throw
                    // AccessViolationException, the same case the tests check with other property
                    // ids.
                    lDevice.SetProperty((Properties)0, 0, 1.5);
                }
                catch (AccessViolationException lException)
                {
                    Console.WriteLine("While recording: {0}", lException.Message);
                }
                lDevice.StopRecording();
                lDevice.SetProperty((Properties)0, 0, true);
                lDevice.SetProperty((Properties)1, 0, 1.5);
                Console.WriteLine("ConfigurationModified: {0}", lDevice.ConfigurationModified);
                // Discards the unwritten change made just above, so the next line prints False;
                // the later change is then kept by WriteConfiguration.
                lDevice.RestoreConfiguration();
                Console.WriteLine("After RestoreConfiguration: {0}", lDevice.ConfigurationModified);
                lDevice.SetProperty((Properties)1, 0, 2.5);
                lDevice.WriteConfiguration();

                lDevice.MoveRecordTo(0);
                Console.WriteLine("MoveRecordTo(0): {0}", lDevice.CurrentRecordIndex);
                lDevice.StepForward();
                Console.WriteLine("StepForward: {0}", lDevice.CurrentRecordIndex);
                lDevice.StepForward();
                Console.WriteLine("StepForward: {0}", lDevice.CurrentRecordIndex);
                lDevice.StepBackward();
                Console.WriteLine("StepBackward: {0}", lDevice.CurrentRecordIndex);

                lDevice.StopDataTransfer();
                lDevice.Disconnect();
                Console.WriteLine("Connected: {0}", lDevice.Connected);
            }
        }
    }
}
