/**
 * BLE scanning example using the Cypress CySmart .Net DLL file.
 *
 * This example shows how to setup a program to scan for BLE
 * advertisers.  For easy and synchronous advertisement handling,
 * we advise that you use the scanner in non-stop scanning mode
 * (start without a timeout or specific end advertise count) and
 * then stopping the scanning when the advertisement is received
 * or when you feel that you have already received the information
 * you desired.
 **/

using System;
using System.Threading;
using CySmart.DongleCommunicator.API;
using System.Diagnostics;
using System.IO;

namespace ApiExamples.Scanner
{
    internal class Scanner : IDisposable
    {
        private const string COM_PORT_NAME = "COM4";

        private ICySmartDongleCommunicator m_communicator;
        private Stopwatch stopwatch;

        /// <summary>
        /// Gets the BLE manager to use for the provided dongle
        /// </summary>
        private ICyBleMgr BleMgr
        {
            // This is valid only after ConnectToDongle succeeds, because m_communicator is null
            // until then.
            get { return m_communicator.BleMgr; }
        }

        private BleMgrCb m_bleMgrCb;
        private ScanCb m_scanCb;

        /// <summary>
        /// Constructor
        /// </summary>
        public Scanner()
        {
            m_communicator = null;
            m_bleMgrCb = null;
        }


        /// <summary>
        /// Entry-point method.  In this case, it connects to the Cypress BLE dongle
        /// using the CySmart .NET DLL file and scans for advertisements in a loop.
        /// For the watched device, a timestamped value taken from the advertisement
        /// data is written to a file and to the console window
        /// </summary>
        /// <param name="args">Unused</param>
        private static void Main(string[] args)
        {
            CyApiErr err;
         
          
            // The using block makes Dispose close the dongle on every return path out of Main.
            using (Scanner scanner = new Scanner())
            {
                scanner.stopwatch = new Stopwatch();
                // The stopwatch starts before connecting, so logged times count from program start
                // rather than from the first scan.
                scanner.stopwatch.Start();

                // Connect to the dongle using the COM Port provided
                Console.WriteLine("Connecting to the dongle at {0} ...", COM_PORT_NAME);
                err = scanner.ConnectToDongle(new CyDongleInfo(COM_PORT_NAME, CyDongleInfo.CySmartDongleType.CyUsbSpi));
                if (err.IsNotOK)
                {
                    Console.WriteLine(err.Message);
                    return;
                }

                // This overwrites any earlier file, so each run starts with a single header line.
                // The scan handler then appends to it.
                File.WriteAllText(@"C:\Users\Sam Taylor\Documents\BLEData.txt", "BLE Advertisement Data" + Environment.NewLine);

                Console.WriteLine("Start scan ...");
                scanner.SetupScanResultHandler();
                while (true)
                {
                     

                     err = scanner.StartScan();
                     if (err.IsNotOK)
                     {
                         Console.WriteLine(err.Message);
                         return;
                     }

                     // Each loop pass scans for a short window of about 20 ms, then stops and
                     // restarts. Results only arrive through the callback while a scan is active.
                     Thread.Sleep(20);

                     err = scanner.StopScan();
                     if (err.IsNotOK)
                     {
                         Console.WriteLine(err.Message);
                         return;
                     }



                }
            }
        }

        /// <summary>
        /// Connects to the Cypress BLE dongle using the CySmart .NET DLL file
        /// </summary>
        /// <param name="info">Identifies the dongle</param>
        /// <returns>CY_RET_SUCCESS on success</returns>
        public CyApiErr ConnectToDongle(CyDongleInfo info)
        {
            // Create an instance of the dongle manager
            CySmartDongleMgr comm_mgr = CySmartDongleMgr.GetInstance();

            // Use the dongle manager to connect to the dongle provided
            CyApiErr err = comm_mgr.TryGetCySmartDongleCommunicator(info, out m_communicator);
            // BleMgr reads m_communicator, so callbacks are set up only after a communicator was
            // obtained.
            if (err.IsOK)
            {
                // Setup the BLE manager and scan callbacks
                m_bleMgrCb = new BleMgrCb();
                err = BleMgr.RegisterBleMgrCallback(m_bleMgrCb);
                m_scanCb = new ScanCb();
                SetupScanResultHandler();
            }

            // When connected, this returns the registration result, so a failed callback
            // registration also fails the connect.
            return err;
        }

        /// <summary>
        /// Starts the scanning process
        /// </summary>
        /// <returns>CY_RET_SUCCESS on success</returns>
        public CyApiErr StartScan()
        {
            return StartScanHelper();
        }

        /// <summary>
        /// Stops the scanning process
        /// </summary>
        /// <returns></returns>
        public CyApiErr StopScan()
        {
            return StopScanHelper();
        }

        /// <summary>
        /// Sets up the advertisement handling
        /// </summary>
        private void SetupScanResultHandler()
        {
            
            // Handle the advertisement result
            m_scanCb.ScanResultHandler = (CyScanResult result) =>
            {
                // Null results are skipped without logging.
                if (result != null)
                {

                    foreach (CyScanRecord record in result.ScanRecords)
                    {


                        // Only records from this one device address are logged. Every other
                        // advertiser is ignored.
                        if(record.PeerDeviceAddress.Address == 21474836736)
                        {
                            byte[] raw_data = record.AdvertisementData.RawData;


                            // Opening with append set to true keeps earlier lines. The file is
                            // opened and closed for each record, so every line is written out
                            // before the next advertisement is handled.
                            using (StreamWriter writer = new StreamWriter(@"C:\Users\Sam Taylor\Documents\BLEData.txt", true))
                            {

                                // Bytes 7 and 8 are read as one big-endian 16-bit number, then
                                // multiplied by 2 and divided by 2048, which is the same as
                                // dividing by 1024. For example, bytes 0x02 and 0x00 give 512 * 2
                                // / 2048 = 0.5. The double cast keeps the fraction that integer
                                // division would drop.
                                writer.WriteLine("{0}, {1}", stopwatch.ElapsedMilliseconds, ((double)raw_data[7] * 256 + raw_data[8]) * 2 / 2048);


                                Console.WriteLine("{0}, {1}", stopwatch.ElapsedMilliseconds, ((double)raw_data[7] * 256 + raw_data[8]) * 2 / 2048);
                                

                            }
                        }
                    }
                }
            };
          
        }

        /// <summary>
        /// Helper function to start the scanning process
        /// </summary>
        /// <returns>CY_RET_SUCCESS on success</returns>
        private CyApiErr StartScanHelper()
        {
            AutoResetEvent sync = new AutoResetEvent(false);
            CyApiErr err = CyApiErr.OK;

            // The status handler is replaced before every start so the next status is checked
            // against CySuccess. StopScanHelper installs its own handler, which expects CyAborted
            // instead.
            m_scanCb.ScanStatusChangedHandler = (CyScanStatus status) => {
                if (status != CyScanStatus.CySuccess)
                    err = new CyApiErr("Failed to start the scan");

                sync.Set();
            };


            err = BleMgr.StartScan(new CyBleScanSettings(), m_scanCb);
            
            // The method waits for the status event only if the request was accepted. Otherwise it
            // returns the request error at once.
            if (err.IsOK)
                sync.WaitOne();

            return err;
        }

        /// <summary>
        /// Helper function to end the scanning process
        /// </summary>
        /// <returns>CY_RET_SUCCESS on success</returns>
        private CyApiErr StopScanHelper()
        {
            AutoResetEvent sync = new AutoResetEvent(false);
            CyApiErr err = CyApiErr.OK;

            m_scanCb.ScanStatusChangedHandler = (CyScanStatus status) =>
            {
                // A successful stop reports CyAborted, so any other status counts as a failed
                // stop.
                if (status != CyScanStatus.CyAborted)
                    err = new CyApiErr("Failed to stop the scan");

                sync.Set();
            };


            err = BleMgr.StopScan();

            if (err.IsOK)
                sync.WaitOne();

            return err;
        }

        /// <summary>
        /// Closes the connection to the Cypress BLE dongle
        /// </summary>
        public void Dispose()
        {
            // Close the connection to the dongle
            if (m_communicator != null)
            {
                CyApiErr err = CySmartDongleMgr.GetInstance().CloseCommunicator(m_communicator);
                if (err.IsNotOK)
                    Console.WriteLine(err.Message);

                // Clearing the field makes a second Dispose skip the close.
                m_communicator = null;
            }
        }
    }

    /// <summary>
    /// This class simplifies handling the BLE manager events.
    /// It makes the handling of the callbacks a bit more simple.
    /// </summary>
    internal class BleMgrCb : CyBleMgrCallback
    {
        // BLE Manager events
        public CySmart.Common.Base.Compatibility.Net20.Action<CyConnectResult, CyStatus> ConnectionHandler { get; set; }

        /// <summary>
        /// This event is received when a device has been connected
        /// </summary>
        /// <param name="result">Connection information about the device</param>
        /// <param name="status">
        /// The status to tell us if the connection to the device was
        /// a success or failure
        /// </param>
        public override void OnConnected(CyConnectResult result, CyStatus status)
        {
            if (ConnectionHandler != null)
                ConnectionHandler(result, status);
        }
    }

    /// <summary>
    /// This class simplifies handling the scan callbacks.  It makes
    /// the handling of the callbacks a bit more simple.
    /// </summary>
    internal class ScanCb : CyScanCallback
    {
        // Callback events used by the Cypress BLE scanner
        public Action<CyScanResult> ScanResultHandler { get; set; }
        public Action<CyScanStatus> ScanStatusChangedHandler { get; set; }


        /// <summary>
        /// This event is received when an advertisement has been detected by the
        /// Cypress BLE dongle.
        /// </summary>
        /// <param name="result">
        /// This contains information about the advertisement detected.  It is a
        /// list of one or more scan records, one scan record for each advertising
        /// device detected.
        /// </param>
        public override void OnScanResult(CyScanResult result)
        {
            // Events that arrive while no handler is set are dropped.
            if (ScanResultHandler != null)
                ScanResultHandler(result);
        }

        /// <summary>
        /// This event is received when the scan status changes state
        /// </summary>
        /// <param name="scanStatus">Indicates the status of the scan operation</param>
        public override void OnScanStatusChanged(CyScanStatus scanStatus)
        {
            // Status changes with no handler set are dropped, so the helpers must assign one
            // before they start or stop a scan.
            if (ScanStatusChangedHandler != null)
                ScanStatusChangedHandler(scanStatus);
        }
    }
}
