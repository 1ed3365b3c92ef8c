/**
 * Stand-in for the Cypress CySmart .NET DLL and its BLE USB dongle, which can't be had here.
 * It holds only the types and members that Scanner.cs uses.
 *
 * The dongle's port (e.g. "COM4") is the file of that name in the working directory: what
 * the dongle's radio hears, one advertisement a line, "<peer address, 12 hex digits> <raw
 * data in hex>". Each scan hands on the lines added since the last one; once the file is
 * deleted, the dongle counts as unplugged.
 **/

using System;
using System.Collections.Generic;
using System.IO;

namespace CySmart.Common.Base.Compatibility.Net20
{
    public delegate void Action<T1, T2>(T1 arg1, T2 arg2);
}

namespace CySmart.DongleCommunicator.API
{
    public class CyApiErr
    {
        public static readonly CyApiErr OK = new CyApiErr(null);

        public CyApiErr(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
        public bool IsOK { get { return Message == null; } }
        public bool IsNotOK { get { return !IsOK; } }
    }

    public class CyDongleInfo
    {
        public enum CySmartDongleType { CyUsbSpi }

        public CyDongleInfo(string portName, CySmartDongleType type)
        {
            PortName = portName;
        }

        public string PortName { get; private set; }
    }

    public class CySmartDongleMgr
    {
        private static readonly CySmartDongleMgr s_instance = new CySmartDongleMgr();

        public static CySmartDongleMgr GetInstance()
        {
            return s_instance;
        }

        public CyApiErr TryGetCySmartDongleCommunicator(CyDongleInfo info, out ICySmartDongleCommunicator communicator)
        {
            communicator = null;
            if (!File.Exists(info.PortName))
                return new CyApiErr("No CySmart dongle found at " + info.PortName);

            communicator = new PortDongle(Path.GetFullPath(info.PortName));
            return CyApiErr.OK;
        }

        public CyApiErr CloseCommunicator(ICySmartDongleCommunicator communicator)
        {
            ((PortDongle)communicator).Port.Dispose();
            return CyApiErr.OK;
        }
    }

    public interface ICySmartDongleCommunicator
    {
        ICyBleMgr BleMgr { get; }
    }

    public interface ICyBleMgr
    {
        CyApiErr RegisterBleMgrCallback(CyBleMgrCallback callback);
        CyApiErr StartScan(CyBleScanSettings settings, CyScanCallback callback);
        CyApiErr StopScan();
    }

    /// <summary>
    /// The dongle on its port, read as a file that stays open between scans
    /// </summary>
    internal class PortDongle : ICySmartDongleCommunicator, ICyBleMgr
    {
        private readonly string m_path;
        private CyScanCallback m_scanCb;

        public PortDongle(string path)
        {
            m_path = path;
            Port = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        }

        public StreamReader Port { get; private set; }
        public ICyBleMgr BleMgr { get { return this; } }
        public CyBleMgrCallback BleMgrCallback { get; private set; }

        public CyApiErr RegisterBleMgrCallback(CyBleMgrCallback callback)
        {
            BleMgrCallback = callback;
            return CyApiErr.OK;
        }

        public CyApiErr StartScan(CyBleScanSettings settings, CyScanCallback callback)
        {
            if (!File.Exists(m_path))
                return new CyApiErr("The CySmart dongle was unplugged from " + Path.GetFileName(m_path));

            m_scanCb = callback;
            callback.OnScanStatusChanged(CyScanStatus.CySuccess);

            CyScanResult result = new CyScanResult();
            string line;
            while ((line = Port.ReadLine()) != null)
            {
                string[] fields = line.Split(' ');
                result.ScanRecords.Add(new CyScanRecord
                {
                    PeerDeviceAddress = new CyBleBdAddress { Address = Convert.ToUInt64(fields[0], 16) },
                    AdvertisementData = new CyAdvertisementData { RawData = Convert.FromHexString(fields[1]) }
                });
            }
            if (result.ScanRecords.Count > 0)
                callback.OnScanResult(result);

            return CyApiErr.OK;
        }

        public CyApiErr StopScan()
        {
            m_scanCb.OnScanStatusChanged(CyScanStatus.CyAborted);
            return CyApiErr.OK;
        }
    }

    public abstract class CyBleMgrCallback
    {
        public abstract void OnConnected(CyConnectResult result, CyStatus status);
    }

    public abstract class CyScanCallback
    {
        public abstract void OnScanResult(CyScanResult result);
        public abstract void OnScanStatusChanged(CyScanStatus scanStatus);
    }

    public enum CyScanStatus { CySuccess, CyAborted }

    public class CyScanResult
    {
        public readonly List<CyScanRecord> ScanRecords = new List<CyScanRecord>();
    }

    public class CyScanRecord
    {
        public CyBleBdAddress PeerDeviceAddress { get; set; }
        public CyAdvertisementData AdvertisementData { get; set; }
    }

    public class CyBleBdAddress
    {
        public ulong Address { get; set; }
    }

    public class CyAdvertisementData
    {
        public byte[] RawData { get; set; }
    }

    public class CyBleScanSettings { }

    public class CyConnectResult { }

    public class CyStatus { }
}
