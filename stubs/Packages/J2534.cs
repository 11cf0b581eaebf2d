// Stand-in for J2534-Sharp (a wrapper of the SAE J2534-1 04.04 pass-through API that the registry here
// does not serve). It does the real work against the pass-through driver installed on Windows: it lists
// the drivers from the registry, loads the driver's DLL and calls its PassThru functions.
// Written from BeldaDor's callers and the public J2534-1 04.04 interface.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SAE.J2534.Exceptions;

namespace SAE.J2534.Exceptions
{
    public class J2534Exception : Exception
    {
        public J2534Exception(int status) : base("J2534 error 0x" + status.ToString("X2"))
        {
        }
    }
}

namespace SAE.J2534
{
    public enum Protocol : uint
    {
        CAN = 0x05
    }

    public enum Baud : uint
    {
        CAN = 500000
    }

    [Flags]
    public enum ConnectFlag : uint
    {
        CAN_ID_BOTH = 0x0800
    }

    public enum UserFilterType : uint
    {
        PASS = 0x01
    }

    public class APIInfo
    {
        public string Name { get; set; }
        public string Filename { get; set; }
    }

    public class Message
    {
        public byte[] Data { get; set; }
    }

    public class GetMessageResults
    {
        public Message[] Messages { get; set; }
    }

    // A pass filter: the pattern with a mask of 0xFF over each of its bytes.
    public class MessageFilter
    {
        public MessageFilter(UserFilterType filterType, byte[] pattern)
        {
            FilterType = filterType;
            Pattern = pattern;
        }

        public UserFilterType FilterType { get; }
        public byte[] Pattern { get; }
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PassThruMsg
    {
        public uint ProtocolID;
        public uint RxStatus;
        public uint TxFlags;
        public uint Timestamp;
        public uint DataSize;
        public uint ExtraDataIndex;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4128)]
        public byte[] Data;

        public PassThruMsg(Protocol protocol, byte[] data)
        {
            this = default;
            ProtocolID = (uint)protocol;
            DataSize = (uint)data.Length;
            Data = new byte[4128];
            Array.Copy(data, Data, data.Length);
        }
    }

    public static class APIFactory
    {
        // The drivers registered under HKLM\SOFTWARE\PassThruSupport.04.04 (32-bit view).
        public static IEnumerable<APIInfo> GetAPIinfo()
        {
            List<APIInfo> apis = new List<APIInfo>();
            using RegistryKey root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32)
                .OpenSubKey(@"SOFTWARE\PassThruSupport.04.04");
            if (root == null)
            {
                return apis;
            }
            foreach (string name in root.GetSubKeyNames())
            {
                using RegistryKey driver = root.OpenSubKey(name);
                apis.Add(new APIInfo { Name = (string)driver.GetValue("Name", name), Filename = (string)driver.GetValue("FunctionLibrary", "") });
            }
            return apis;
        }

        public static API GetAPI(string filename) => new API(NativeLibrary.Load(filename));
    }

    public class API : IDisposable
    {
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PassThruOpen([MarshalAs(UnmanagedType.LPStr)] string name, out uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PassThruClose(uint deviceId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PassThruConnect(uint deviceId, uint protocolId, uint flags, uint baudRate, out uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PassThruDisconnect(uint channelId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PassThruReadWriteMsgs(uint channelId, ref PassThruMsg msg, ref uint numMsgs, uint timeout);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PassThruStartMsgFilter(uint channelId, uint filterType, ref PassThruMsg mask, ref PassThruMsg pattern, IntPtr flowControl, out uint filterId);
        [UnmanagedFunctionPointer(CallingConvention.StdCall)]
        internal delegate int PassThruIoctl(uint handleId, uint ioctlId, IntPtr input, IntPtr output);

        private readonly IntPtr library;
        internal readonly PassThruOpen Open;
        internal readonly PassThruClose Close;
        internal readonly PassThruConnect Connect;
        internal readonly PassThruDisconnect Disconnect;
        internal readonly PassThruReadWriteMsgs ReadMsgs;
        internal readonly PassThruReadWriteMsgs WriteMsgs;
        internal readonly PassThruStartMsgFilter StartMsgFilter;
        internal readonly PassThruIoctl Ioctl;

        internal API(IntPtr library)
        {
            this.library = library;
            Open = Bind<PassThruOpen>("PassThruOpen");
            Close = Bind<PassThruClose>("PassThruClose");
            Connect = Bind<PassThruConnect>("PassThruConnect");
            Disconnect = Bind<PassThruDisconnect>("PassThruDisconnect");
            ReadMsgs = Bind<PassThruReadWriteMsgs>("PassThruReadMsgs");
            WriteMsgs = Bind<PassThruReadWriteMsgs>("PassThruWriteMsgs");
            StartMsgFilter = Bind<PassThruStartMsgFilter>("PassThruStartMsgFilter");
            Ioctl = Bind<PassThruIoctl>("PassThruIoctl");
        }

        private T Bind<T>(string name) => Marshal.GetDelegateForFunctionPointer<T>(NativeLibrary.GetExport(library, name));

        internal static void Check(int status)
        {
            if (status != 0)
            {
                throw new J2534Exception(status);
            }
        }

        public Device GetDevice(string name = "")
        {
            Check(Open(name == "" ? null : name, out uint deviceId));
            return new Device(this, deviceId);
        }

        public void Dispose() => NativeLibrary.Free(library);
    }

    public class Device : IDisposable
    {
        private readonly API api;
        internal readonly uint DeviceId;

        internal Device(API api, uint deviceId)
        {
            this.api = api;
            DeviceId = deviceId;
        }

        public Channel GetChannel(Protocol protocol, Baud baud, ConnectFlag flags)
        {
            API.Check(api.Connect(DeviceId, (uint)protocol, (uint)flags, (uint)baud, out uint channelId));
            return new Channel(api, this, protocol, channelId);
        }

        public void Dispose() => api.Close(DeviceId);
    }

    public class Channel : IDisposable
    {
        private const int ERR_TIMEOUT = 0x09;
        private const int ERR_BUFFER_EMPTY = 0x10;
        private const uint READ_VBATT = 0x03;
        private const uint CLEAR_MSG_FILTERS = 0x0A;

        private readonly API api;
        private readonly Device device;
        private readonly Protocol protocol;
        private readonly uint channelId;

        internal Channel(API api, Device device, Protocol protocol, uint channelId)
        {
            this.api = api;
            this.device = device;
            this.protocol = protocol;
            this.channelId = channelId;
        }

        // How long GetMessage waits for a message, in milliseconds.
        public int DefaultRxTimeout { get; set; } = 300;

        public void SendMessage(byte[] data)
        {
            PassThruMsg msg = new PassThruMsg(protocol, data);
            uint count = 1;
            API.Check(api.WriteMsgs(channelId, ref msg, ref count, 1000));
        }

        // One message, or none when nothing came within DefaultRxTimeout.
        public GetMessageResults GetMessage()
        {
            PassThruMsg msg = new PassThruMsg(protocol, Array.Empty<byte>());
            uint count = 1;
            int status = api.ReadMsgs(channelId, ref msg, ref count, (uint)DefaultRxTimeout);
            if (count == 0)
            {
                if (status != ERR_TIMEOUT && status != ERR_BUFFER_EMPTY)
                {
                    API.Check(status);
                }
                return new GetMessageResults { Messages = Array.Empty<Message>() };
            }
            byte[] data = new byte[msg.DataSize];
            Array.Copy(msg.Data, data, data.Length);
            return new GetMessageResults { Messages = new[] { new Message { Data = data } } };
        }

        public void StartMsgFilter(MessageFilter filter)
        {
            byte[] mask = new byte[filter.Pattern.Length];
            Array.Fill(mask, (byte)0xFF);
            PassThruMsg maskMsg = new PassThruMsg(protocol, mask);
            PassThruMsg patternMsg = new PassThruMsg(protocol, filter.Pattern);
            API.Check(api.StartMsgFilter(channelId, (uint)filter.FilterType, ref maskMsg, ref patternMsg, IntPtr.Zero, out _));
        }

        public void ClearMsgFilters() => API.Check(api.Ioctl(channelId, CLEAR_MSG_FILTERS, IntPtr.Zero, IntPtr.Zero));

        // The battery voltage at the cable, in millivolts.
        public int MeasureBatteryVoltage()
        {
            IntPtr voltage = Marshal.AllocHGlobal(sizeof(uint));
            try
            {
                API.Check(api.Ioctl(device.DeviceId, READ_VBATT, IntPtr.Zero, voltage));
                return Marshal.ReadInt32(voltage);
            }
            finally
            {
                Marshal.FreeHGlobal(voltage);
            }
        }

        public void Dispose() => api.Disconnect(channelId);
    }
}
