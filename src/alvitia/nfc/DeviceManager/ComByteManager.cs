/*
 * Builds request frames for the reader and splits the reader's byte stream back into reply frames.
 * Each command method passes its arguments to frame(), which adds a two-byte length and a check
 * byte. rcvData buffers incoming chunks, cuts out each complete frame and drops any frame whose
 * check fails. It hands the status and data of the other frames to the callback given to the
 * constructor. cmd and cmdRunStatus hold the values of the last good frame, so the getters only
 * have a meaning after a callback has run.
 */
using System;
using System.Collections.Generic;
using alvitia.Tool;

namespace alvitia.nfc.DeviceManager
{
    /// <summary>
    /// 设备通讯字节协议管理：组帧与解帧
    /// 请求帧（主机 → 读卡器）：[cmd][lenH][lenL][data...][bcc]，len 为 data 的字节数
    /// 应答帧（读卡器 → 主机）：[cmd+1][lenH][lenL][status][data...][bcc]，len 为 status 与 data 的字节数，
    /// status 0x00 表示指令运行成功，其它值表示失败
    /// bcc 为前面所有字节的异或（UtilTool.bcc_check）
    /// 读卡器主动上报：自动寻卡寻到卡时以 0x62 的应答（cmd 0x63）上报，按键以 cmd 0x76 上报 [keyValue]
    /// </summary>
    public class ComByteManager
    {
        public delegate void DelegateOnRcvBytes(bool isSuc, byte[] rcvBytes);

        /// <summary>
        /// Invoked once for each good frame while rcvBuffer's lock is held, with true when the
        /// frame's status byte is 0x00.
        /// </summary>
        private readonly DelegateOnRcvBytes onRcvBytes;
        private readonly List<byte> rcvBuffer = new List<byte>();
        private byte cmd;
        private byte cmdRunStatus;

        public ComByteManager(DelegateOnRcvBytes onRcvBytes)
        {
            this.onRcvBytes = onRcvBytes;
        }

        /// <summary>
        /// 最近一帧应答的命令字
        /// </summary>
        public byte getCmd()
        {
            return cmd;
        }

        /// <summary>
        /// 最近一帧应答的指令运行状态
        /// </summary>
        public bool getCmdRunStatus()
        {
            return cmdRunStatus == 0x00;
        }

        /// <summary>
        /// 接收数据，数据可能分多次到达，也可能一次包含多帧
        /// </summary>
        /// <returns>0：帧未收完 1：校验错误，丢弃该帧 2：收到完整的帧并已回调</returns>
        public int rcvData(byte[] bytes)
        {
            int result = 0;
            lock (rcvBuffer)
            {
                rcvBuffer.AddRange(bytes);
                while (rcvBuffer.Count >= 4)
                {
                    // A frame is 3 header bytes plus len plus 1 check byte, so len 0x0003 gives 3
                    // + 3 + 1 = 7 bytes; four buffered bytes are enough to read the length.
                    int frameLen = 3 + ((rcvBuffer[1] << 8) | rcvBuffer[2]) + 1;
                    if (rcvBuffer.Count < frameLen)
                    {
                        // An incomplete frame stays at the head of the buffer until a later call
                        // brings the rest.
                        break;
                    }
                    byte[] frame = rcvBuffer.GetRange(0, frameLen).ToArray();
                    // The frame is removed before it is checked, so a bad frame is dropped and
                    // does not stall the frames behind it.
                    rcvBuffer.RemoveRange(0, frameLen);
                    // The whole frame goes to bcc_check, check byte included; with the XOR check
                    // described in the class comment, a correct frame folds to 0.
                    if (UtilTool.bcc_check(frame) != 0)
                    {
                        // Math.Max keeps a 2 from an earlier frame in the same call, so the result
                        // is the best outcome: one good frame and one bad frame give 2.
                        result = Math.Max(result, 1);
                        continue;
                    }
                    cmd = frame[0];
                    cmdRunStatus = frame[3];
                    // The data skips the 3 header bytes and the status byte and leaves out the
                    // check byte: a 7-byte frame with len 3 yields the status plus 2 data bytes.
                    byte[] data = new byte[frameLen - 5];
                    Array.Copy(frame, 4, data, 0, data.Length);
                    // The callback runs inside the lock, so other threads calling rcvData wait
                    // until it returns.
                    onRcvBytes(getCmdRunStatus(), data);
                    result = 2;
                }
            }
            return result;
        }

        /// <summary>
        /// Produces [cmd][lenH][lenL][parts...][bcc] with no status byte. The length is patched in
        /// after the parts are added, so it counts only the parts: parts of 2 and 4 bytes give len
        /// 0x0006.
        /// </summary>
        private static byte[] frame(int cmd, params byte[][] parts)
        {
            List<byte> bytes = new List<byte> { (byte)cmd, 0, 0 };
            foreach (byte[] part in parts)
            {
                bytes.AddRange(part);
            }
            bytes[1] = (byte)((bytes.Count - 3) >> 8);
            bytes[2] = (byte)(bytes.Count - 3);
            // The check byte is computed over cmd, length and parts before it is appended.
            bytes.Add(UtilTool.bcc_check(bytes.ToArray()));
            return bytes.ToArray();
        }

        public byte[] getTestChannelBytes(byte[] data)
        {
            return frame(0x00, data);
        }

        public byte[] getOTACmdBytes(byte[] data)
        {
            return frame(0x01, data);
        }

        /// <summary>
        /// This property and the other command properties build a new frame on each get.
        /// </summary>
        public byte[] SamVInitCmdBytes
        {
            get { return frame(0x32); }
        }

        public byte[] getSamVApduCmdBytes(byte[] apdu)
        {
            return frame(0x33, apdu);
        }

        public byte[] getPacpCmdBytes(byte[] data)
        {
            return frame(0x38, data);
        }

        public byte[] rfMifareAuthCmdByte(byte bBlockNo, byte bKeyType, byte[] pKey, byte[] pUid)
        {
            // The data is block number, key type, key bytes and UID, in that order; a 6-byte key
            // and a 4-byte UID give len 0x000C.
            return frame(0x40, new byte[] { bBlockNo, bKeyType }, pKey, pUid);
        }

        public byte[] rfMifareDataExchangeCmdByte(byte[] data)
        {
            return frame(0x41, data);
        }

        public byte[] AActivityComByte(byte bytCardType)
        {
            return frame(0x62, new byte[] { bytCardType });
        }

        public byte[] autoSearchCardCmdBytes(bool en, byte delayMs, byte bytCardType)
        {
            // The data is three bytes: enable as 1 or 0, then the delay and the card type.
            return frame(0x63, new byte[] { (byte)(en ? 1 : 0), delayMs, bytCardType });
        }

        public byte[] rfPowerOffComByte()
        {
            return frame(0x6E);
        }

        public byte[] rfApduCmdByte(byte[] apdu)
        {
            return frame(0x6F, apdu);
        }

        public byte[] BtValueComByte
        {
            get { return frame(0x70); }
        }

        public byte[] VersionsComByte
        {
            get { return frame(0x71); }
        }

        public byte[] openBeepCmdBytes(int onDelayMs, int offDelayMs, int n)
        {
            // Both times go out as 16-bit values, high byte first, and n as one byte, so 300 ms
            // becomes 0x01 0x2C and only the low bits of larger values are kept.
            return frame(0x72, new byte[] { (byte)(onDelayMs >> 8), (byte)onDelayMs, (byte)(offDelayMs >> 8), (byte)offDelayMs, (byte)n });
        }

        public byte[] openBeepCmdBytes(int openTimeMs)
        {
            // One beep lasting openTimeMs, with no off time.
            return openBeepCmdBytes(openTimeMs, 0, 1);
        }

        public byte[] rfBpduCmdByte(byte[] data)
        {
            return frame(0x7F, data);
        }

        public byte[] resetPSamCmdBytes()
        {
            return frame(0x90);
        }

        public byte[] PSamPowerDownCmdBytes()
        {
            return frame(0x91);
        }

        public byte[] PSamApduCmdBytes(byte[] apdu)
        {
            return frame(0x92, apdu);
        }

        public byte[] ultralightCmdByte(byte[] cmd)
        {
            return frame(0xD0, cmd);
        }

        public byte[] ultralightLongReadCmdBytes(byte startAddress, int number)
        {
            return frame(0xD1, new byte[] { startAddress, (byte)number });
        }

        public byte[] ultralightLongWriteCmdBytes(byte startAddress, byte[] data)
        {
            return frame(0xD2, new byte[] { startAddress }, data);
        }

        public byte[] iso15693ReadSingleBlockCmdBytes(byte[] uid, byte addr)
        {
            return frame(0xE0, uid, new byte[] { addr });
        }

        public byte[] iso15693ReadMultipleBlockCmdBytes(byte[] uid, byte addr, byte number)
        {
            return frame(0xE1, uid, new byte[] { addr, number });
        }

        public byte[] iso15693WriteSingleBlockCmdBytes(byte[] uid, byte addr, byte[] writeData)
        {
            return frame(0xE2, uid, new byte[] { addr }, writeData);
        }

        public byte[] iso15693WriteMultipleBlockCmdBytes(byte[] uid, byte addr, byte number, byte[] writeData)
        {
            return frame(0xE3, uid, new byte[] { addr, number }, writeData);
        }

        public byte[] iso15693LockBlockCmdBytes(byte[] uid, byte addr)
        {
            return frame(0xE4, uid, new byte[] { addr });
        }

        public byte[] iso15693CmdBytes(byte[] cmd)
        {
            return frame(0xE5, cmd);
        }

        public byte[] SuicaBalanceCmdByte
        {
            get { return frame(0xF0); }
        }

        public byte[] readFeliCaCmdByte(byte[] systemCode, byte[] blockAddr)
        {
            return frame(0xF1, systemCode, blockAddr);
        }

        public byte[] felicaCmdByte(int wOption, int wN, byte[] cmdBytes)
        {
            // wOption goes out as two bytes, high byte first, and wN as one byte, both ahead of
            // the command bytes.
            return frame(0xF2, new byte[] { (byte)(wOption >> 8), (byte)wOption, (byte)wN }, cmdBytes);
        }
    }
}
