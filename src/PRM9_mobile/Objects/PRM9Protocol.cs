/*
 * Drives the device over a serial port through the A3A4 master protocol. Most Cmd methods build a
 * request and send it with MasterSendAndReceive, naming the response code they expect.
 * DecodeCommand then turns the reply into a typed PRM9Command, and the method returns null when
 * nothing matches. DecodeCommand picks the class from the byte at index 3 after dropping the
 * frame's last two bytes. CmdAuth stores the AuthToken that most later requests embed; until it
 * succeeds, those requests carry 0. CmdLogReadBlock and CmdWriteData handle their frames directly
 * instead of going through this request-reply path.
 */
using AppLib.Lib.Protocol.Sea;

using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading.Tasks;
using UtilsLib;
using System.Threading;
namespace PRM9_mobile.Objects
{
    public class PRM9Protocol:A3A4Protocol
    {
        public const int PROTOCOL_VERSION = 1;

        /// <summary>
        /// Each response code is its request code with bit 7 set, e.g. 0x03 gives 0x83.
        /// CmdWriteData relies on this rule when it builds the code it expects.
        /// </summary>
        public const int CMD_INFO = 0x03;
        public const int CMD_INFO_RESP = 0x83;
        public const int CMD_AUTH = 0x11;
        public const int CMD_AUTH_RESP = 0x91;
        public const int CMD_IO_REPORT = 0x13;
        public const int CMD_IO_REPORT_RESP = 0x93;
        public const int CMD_FLOW_REPORT = 0x14;
        public const int CMD_FLOW_REPORT_RESP = 0x94;
        public const int CMD_DEBUG_REPORT = 0x15;
        public const int CMD_DEBUG_REPORT_RESP = 0x95;
        public const int CMD_CALIB = 0x19;
        public const int CMD_CALIB_RESP = 0x99;
        public const int CMD_CFG_READ = 0x20;
        public const int CMD_CFG_READ_RESP = 0xa0;
        public const int CMD_CFG_WRITE = 0x21;
        public const int CMD_CFG_WRITE_RESP = 0xa1;
        public const int CMD_SERVICE = 0x30;
        public const int CMD_SERVICE_RESP = 0xb0;
        public const int CMD_LOG_INFO = 0x28;
        public const int CMD_LOG_INFO_RESP = 0xa8;
        public const int CMD_LOG_READ = 0x29;
        public const int CMD_LOG_READ_RESP = 0xa9;
        public const int CMD_LOG_SERVICE = 0x2a;
        public const int CMD_LOG_SERVICE_RESP = 0xaa;

        public const int CMD_WRITE_DATA = 0x36;
        public const int CMD_WRITE_DATA_RESP = 0xb6;
        public const int CMD_WRITE_END = 0x38;
        public const int CMD_WRITE_END_RESP = 0xb8;

        public const int CMD_BRIDGE = 0x71;
        public const int CMD_BRIDGE_RESP = 0xf1;


        /// <summary>
        /// CmdAuth sets this on a successful login and clears it on a rejected one. Commands built
        /// earlier carry 0.
        /// </summary>
        public uint AuthToken = 0;
        public bool Authorized = false;

        public PRM9Protocol(SerialPort port) : base(port)
        {
        }

        public const string AUTH_DATE_FORMAT = "yyyy-MM-dd HH:mm:ss";

        /// <summary>
        /// Expects the command byte at index 3 and two trailing bytes, which SetSize cuts off
        /// before decoding. With unsolicitedOnly set, only IO, flow and debug report responses are
        /// decoded, so replies to requests are ignored. Null data or an unknown code gives false
        /// and a null packet. This overload does not check the frame length itself.
        /// </summary>
        public static bool DecodeCommand(byte[] data, bool unsolicitedOnly, out PRM9Command packet)
        {
            packet = null;
            if (data != null)
            {
                var buffer = new ByteBuffer(data,true);
                buffer.SetSize(buffer.Count - 2);
                switch(buffer[3]&0xff)
                {
                    case CMD_INFO_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdInfo(buffer);
                        break;
                    case CMD_AUTH_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdAuthResp(buffer);
                        break;
                    case CMD_IO_REPORT_RESP:
                        packet = new CmdIoReportResp(buffer);
                        break;
                    case CMD_FLOW_REPORT_RESP:
                        packet = new CmdFlowReportResp(buffer);
                        break;
                    case CMD_DEBUG_REPORT_RESP:
                        packet = new CmdDebugReportResp(buffer);
                        break;
                    case CMD_CFG_WRITE_RESP:
                        if(!unsolicitedOnly)
                            packet = new CmdCfgWriteResp(buffer);
                        break;
                    case CMD_CFG_READ_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdCfg(buffer);
                        break;
                    case CMD_SERVICE_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdServiceResp(buffer);
                        break;
                    case CMD_LOG_SERVICE_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdLogService(buffer);
                        break;
                    case CMD_LOG_INFO_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdLogInfo(buffer);
                        break;
                    case CMD_LOG_READ_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdLogRead(buffer);
                        break;
                    case CMD_BRIDGE_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdBridge(buffer);
                        break;
                    case CMD_CALIB_RESP:
                        if (!unsolicitedOnly)
                            packet = new CmdCalib(buffer);
                        break;
                }
            }

            return packet != null;
        }

        public PRM9Command DecodeCommand(byte[] data)
        {
            PRM9Command packet = null;
            // The length check covers the read of index 3, which the static overload does without
            // a check.
            if (data != null && data.Length >= 4)
            {
                if (!DecodeCommand(data, false, out packet))
                    packet = null;
            }
            
            return packet;
        }

        public async Task<CmdInfo> CmdInfoCommand(CmdInfo cmdInfo, CancellationToken token)
        {
            CmdInfo rel = null;
            A3A4Response resp = await MasterSendAndReceive(cmdInfo.CommandData.ToArray(), token, CMD_INFO_RESP);
            // A reply that decodes to some other class leaves rel null because of the as cast; the
            // same holds for the command methods below.
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdInfo;
            return rel;
        }

        public async Task<CmdIoReportResp> CmdIoReportCommand(int interval, CancellationToken token)
        {
            CmdIoReportResp rel = null;
            var cmd = new CmdIoReport(AuthToken) { Interval = interval };
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_IO_REPORT_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdIoReportResp;
            return rel;
        }

        public async Task<CmdFlowReportResp> CmdFlowReportCommand(int interval, CancellationToken token)
        {
            CmdFlowReportResp rel = null;
            var cmd = new CmdFlowReport(AuthToken) { Interval = interval };
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_FLOW_REPORT_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdFlowReportResp;
            return rel;
        }

        public async Task<CmdDebugReportResp> CmdDebugReportCommand(int interval, CancellationToken token)
        {
            CmdDebugReportResp rel = null;
            var cmd = new CmdDebugReport(AuthToken) { Interval = interval };
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_DEBUG_REPORT_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdDebugReportResp;
            return rel;
        }

        public async Task<CmdCfgWriteResp> CmdWriteCfg(CmdCfg cmd, CancellationToken token)
        {
            CmdCfgWriteResp rel = null;
            // Overwrites the caller's CmdCfg type so that a configuration object, e.g. one
            // returned by CmdReadCfg, goes out as a write request. The object keeps that type
            // afterwards.
            cmd.CmdType = CMD_CFG_WRITE;
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_CFG_WRITE_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdCfgWriteResp;
            return rel;
        }

        /// <summary>
        /// Reads a page without the info exchange; CmdReadCfg wraps this method.
        /// </summary>
        public async Task<CmdCfg> internalCmdReadCfg(byte page, CancellationToken token)
        {
            CmdCfg rel = null;
            var cmd = new CmdCfg(AuthToken, page);
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_CFG_READ_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdCfg;
            return rel;
        }

        public async Task<CmdCfg> CmdReadCfg(byte page, CancellationToken token)
        {
            CmdCfg rel = null;
            // The info request goes first. If it yields nothing, the page is never read and null
            // is returned; otherwise the info reply is attached to the page result.
            var info = await CmdInfoCommand(CmdInfo.Default(), token);
            if (info != null)
            {
                rel = await internalCmdReadCfg(page, token);
                if (rel != null)
                    rel.info = info;
            }
            return rel;
        }

        public async Task<CmdCalib> CmdCalibMode(bool calibOn, bool ainCurrent, double dacOut = 0, double canLed = 0, double errLed = 0, double rgbRedLed = 0, double rgbGreenLed = 0, double rgbBlueLed = 0, CancellationToken token = default)
        {
            CmdCalib rel = null;
            var cmd = new CmdCalib(AuthToken, calibOn, ainCurrent, dacOut, canLed, errLed, rgbRedLed, rgbGreenLed, rgbBlueLed);
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_CALIB_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdCalib;
            return rel;
        }

        public async Task<CmdLogInfo> CmdLogInfo(CancellationToken token, bool lockWrite)
        {
            CmdLogInfo rel = null;
            var cmd = new CmdLogInfo(AuthToken,lockWrite);
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_LOG_INFO_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdLogInfo;
            return rel;


        }

        public async Task<CmdLogRead> CmdLogRead(CancellationToken token, uint address, uint size)
        {
            CmdLogRead rel = null;
            var cmd = new CmdLogRead(AuthToken,address,size);
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_LOG_READ_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdLogRead;
            return rel;
        }

        /// <summary>
        /// Reads up to 32768 bytes of log memory in chunks of at most 1024 bytes, sending every
        /// pending request before waiting for replies. Chunks are keyed by start address, e.g. size
        /// 2500 at address A gives requests at A, A+1024 and A+2048 for 1024, 1024 and 452 bytes.
        /// </summary>
        public async Task<byte[]> CmdLogReadBlock(CancellationToken token, uint address, uint size)
        {
            if (size > 32768)
                throw new Exception("Size must be less than 32768");
            byte[] rel = null;
            Dictionary<uint, CmdLogRead> commands = new Dictionary<uint, CmdLogRead>();
            Dictionary<uint, CmdLogRead> results = new Dictionary<uint, CmdLogRead>();
            for (uint ix = 0; ix < size; )
            {
                var ss = Math.Min(1024, size - ix);
                commands.Add(address + ix, new CmdLogRead(AuthToken, address + ix, ss)); 
                ix += ss;
            }

            // tryCnt-- > 0 is tested after each round, so there is a first round plus up to three
            // more, four in all. Each later round resends only the chunks that have no reply yet.
            int tryCnt = 3;
            do
            {
                foreach (var cmd in commands)
                {
                    if(results.ContainsKey(cmd.Key))
                    {
                        continue;
                    }
                    await SendPacket(MakePacket(0, 0, cmd.Value.CommandData.ToArray()), token);
                }

                CmdLogRead respPacket = null;
                // Receives until a reply is missing, is not a CmdLogRead, or every chunk has
                // arrived. Replies for addresses not requested or already stored are dropped, so
                // duplicates cannot raise the count.
                do
                {
                    respPacket = null;
                    ByteBuffer resp = await ReceiveAndCheckPacket(0, 0, CMD_LOG_READ_RESP, token);
                    if(resp != null)
                    {
                        var r = DecodeCommand(resp.ToArray());
                        respPacket = r as CmdLogRead;
                        if(respPacket != null && commands.ContainsKey(respPacket.Address) && !results.ContainsKey(respPacket.Address))
                               results.Add(respPacket.Address, respPacket);
                    }
                } while (respPacket != null && commands.Count > results.Count);
                respPacket = null;
            } while (tryCnt-- > 0 && commands.Count > results.Count);

            // If any chunk is still missing, the result stays null.
            if (commands.Count == results.Count)
            {
                rel = new byte[size];
                // Bytes not covered by a reply with Data, e.g. in a chunk whose Data is null, stay
                // 0xff.
                Array.Fill<byte>(rel, 0xff);
                foreach (var r in results.Values)
                {
                    if (r.Data != null)
                    {
                        try
                        {
                            // Each chunk goes to its offset from the block start. If the copy
                            // throws, e.g. when a reply's Size exceeds its Data, the error is
                            // logged and the whole block is discarded.
                            Array.Copy(r.Data, 0, rel, r.Address - address, r.Size);
                        }
                        catch(Exception e)
                        {
                            CML.AppLog.Write(e);
                            return null;
                        }
                    }

                }
            }
            return rel;
        }

        /// <summary>
        /// Builds the service frame by hand: the command byte, the UInt32 token, the mode byte and
        /// only the low 16 bits of data.
        /// </summary>
        public async Task<CmdServiceResp> CmdService(byte mode, uint data, CancellationToken token)
        {
            var cmd = new ByteBuffer(16);
            cmd.Write((byte)CMD_SERVICE);
            cmd.Write(AuthToken);
            cmd.Write(mode);
            cmd.Write((UInt16)data);

            A3A4Response resp = await MasterSendAndReceive(cmd.ToArray(), token, CMD_SERVICE_RESP);
            return DecodeCommand(resp.data) as CmdServiceResp;
        }

        public async Task<CmdServiceResp>CmdReset(CancellationToken token)
        {
            // The int literal makes the compiler pick the CmdService(byte, int, ...) overload
            // below, which builds a CmdService object, not the hand-built frame above.
            return await CmdService(0x4c, 0xa7b3, token);
        }


        public async Task<CmdServiceResp> CmdSetDefaultConfig(CancellationToken token)
        {
            // The overload choice is the same as in CmdReset; only the fixed mode and data differ.
            return await CmdService(0xcc, 0x26b4, token);
        }
        /// <summary>
        /// Extends the hand-built service frame with a 16-bit offset, then t1 and t2 narrowed to
        /// float, then one input byte, in that order.
        /// </summary>
        public async Task<CmdServiceResp> CmdGenerator(byte mode, int data, int offset, double t1, double t2, int input, CancellationToken token = default)
        {
            var cmd = new ByteBuffer(16);
            cmd.Write((byte)CMD_SERVICE);
            cmd.Write(AuthToken);
            cmd.Write(mode);
            cmd.Write((UInt16)data);
            cmd.Write((UInt16)offset);
            cmd.Write((float)t1);
            cmd.Write((float)t2);
            cmd.Write((byte)input);

            A3A4Response resp = await MasterSendAndReceive(cmd.ToArray(), token, CMD_SERVICE_RESP);
            return DecodeCommand(resp.data) as CmdServiceResp;
        }

        /// <summary>
        /// With mcuControl set, the token is left out, so the mode, the 16-bit value and the UInt32
        /// follow the command byte directly.
        /// </summary>
        public async Task<CmdServiceResp> CmdBootloader(CancellationToken token, bool mcuControl=false)
        {
            var cmd = new ByteBuffer(16);
            cmd.Write((byte)CMD_SERVICE);
            if(!mcuControl)
                cmd.Write(AuthToken);
            cmd.Write((byte)6);
            cmd.Write((UInt16)0x15a3);
            cmd.Write((uint)4);

            A3A4Response resp = await MasterSendAndReceive(cmd.ToArray(), token, CMD_SERVICE_RESP);
            return DecodeCommand(resp.data) as CmdServiceResp;
        }

        public async Task<CmdServiceResp> CmdService(byte mode, int data, CancellationToken token)
        {
            CmdServiceResp rel = null;
            var cmd = new CmdService(AuthToken,mode,data);
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_SERVICE_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdServiceResp;
            return rel;
        }

        public async Task<CmdBridge> CmdBridge(bool enable, CancellationToken token)
        {
            CmdBridge rel = null;
            var cmd = new CmdBridge(AuthToken, enable);
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_BRIDGE_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdBridge;
            return rel;
        }

        public async Task<CmdLogService> CmdLogService(int data, CancellationToken token)
        {
            CmdLogService rel = null;
            var cmd = new CmdLogService(AuthToken, data);
            A3A4Response resp = await MasterSendAndReceive(cmd.CommandData.ToArray(), token, CMD_LOG_SERVICE_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                rel = r as CmdLogService;
            return rel;
        }

        /// <summary>
        /// Null data sends CMD_WRITE_END carrying only adrFlags; otherwise CMD_WRITE_DATA carries
        /// size bytes of data starting at offset.
        /// </summary>
        public async Task<bool> CmdWriteData(uint adrFlags, byte[] data, int offset, int size, CancellationToken token)
        {
            bool rel = false;
            var cmd = new ByteBuffer();
            var cmdType = data != null ? CMD_WRITE_DATA : CMD_WRITE_END;
            cmd.Write((byte)cmdType);
            cmd.Write(adrFlags);
            if (data != null)
                cmd.Write(data,offset,size);

            A3A4Response resp = await MasterSendAndReceive(cmd.ToArray(), token, (cmdType|0x80));

            // Reads the reply directly, since DecodeCommand has no case for these codes. Success
            // needs the UInt32 at offset 4 to echo adrFlags and byte 8 to equal the CMD_AUTH value
            // 0x11.
            if (resp.data != null)
            {
                ByteBuffer buffer = new ByteBuffer(resp.data, true);
                var retAdr = buffer.Get_UInt32(4);
                var status = buffer[8];
                rel = status == CMD_AUTH && retAdr == adrFlags;
            }

            return rel;

        }

        public async Task<CmdAuthResp> CmdAuth(string password, CancellationToken token)
        {
            CmdAuthResp auth_resp = null;
            var cmd = new ByteBuffer();
            cmd.Write((byte)CMD_AUTH);
            // A null password sends mode 2 with an empty password, otherwise mode 1. The password
            // takes a 16-byte field and the invariant-culture local time a 20-byte field.
            cmd.Write((byte)(password == null ? 2 : 1));
            cmd.Write_ZeroString(password != null ? password : "",16);
            cmd.Write_ZeroString(DateTime.Now.ToString(AUTH_DATE_FORMAT, System.Globalization.CultureInfo.InvariantCulture), 20);
            A3A4Response resp = await MasterSendAndReceive(cmd.ToArray(), token, CMD_AUTH_RESP);
            var r = DecodeCommand(resp.data);
            if (r != null)
                auth_resp = r as CmdAuthResp;

            // With a null password the reply is returned but AuthToken and Authorized keep their
            // values. Any listed result stores the token; any other result clears both.
            if(auth_resp != null && password != null)
            {
                switch (auth_resp.Result)
                {
                    case CmdAuthResp.CmdAuthResult.Guest:
                    case CmdAuthResp.CmdAuthResult.User:
                    case CmdAuthResp.CmdAuthResult.Technician:
                    case CmdAuthResp.CmdAuthResult.Service:
                    case CmdAuthResp.CmdAuthResult.Factory:
                        AuthToken = auth_resp.Token;
                        Authorized = true;
                        break;
                    default:
                        AuthToken = 0;
                        Authorized = false;
                        break;
                }
            }

            return auth_resp;

        }
    }
    /// <summary>
    /// Base of both built requests and decoded replies; in a received frame the type byte sits at
    /// index 3.
    /// </summary>
    public class PRM9Command
    {
        public byte CmdType = 0;

        public PRM9Command(int type)
        {
            CmdType = (byte)type;
        }

        public PRM9Command(ByteBuffer buffer)
        {
            // Resets ReadIndex to 3 whatever its position was, so subclasses read their own fields
            // from index 4 on.
            buffer.ReadIndex = 3;
            CmdType = buffer.Read_Byte();
        }
    }

    public class PRM9AuthCommand : PRM9Command
    {
        public UInt32 AuthToken = 0;
        public bool Authorized = false;
        public PRM9AuthCommand(int type, uint authToken) : base(type)
        {
            AuthToken = authToken;

        }

        /// <summary>
        /// The byte after the command byte gives the outcome: zero means authorized, and any other
        /// value means not.
        /// </summary>
        public PRM9AuthCommand(ByteBuffer buffer) : base(buffer)
        {
            Authorized = buffer.Read_Byte() == 0;
        }
    }
}
