/*
 * Reads and writes multi-page ranges of an NTAG213/215/216-style tag at four bytes per page,
 * splitting them into runs of at most 48 pages that are passed to longReadSingle and
 * longWriteSingle. Before writing, the write paths read the header at page 0 to choose a data
 * size, store it in size, and reject data that would run past it. The NDEF text methods encode a
 * string as UTF-8, wrap it as TLV bytes and feed it to the same long write at page 4. Each
 * listener overload stores its listener in a field, runs the blocking method on a new thread and
 * reports the outcome through that field.
 */
using System;
using System.Threading;
using alvitia.DKLog;
using alvitia.nfc.DeviceManager;
using alvitia.nfc.DKException;
using alvitia.nfc.Ndef;
/**
 * A Ntag213/215/216 class.<br/>
 */

namespace alvitia.nfc.Card{
    public class Ntag21x: Ultralight{

        /**
         * for Ntag21x's tag type
         */
        public const byte TYPE_NTAG213 = 0x0F;

        /**
         * for Ntag21x's tag type
         */
        public const byte TYPE_NTAG215 = 0x11;

        /**
         * for Ntag21x's tag type
         */
        public const byte TYPE_NTAG216 = 0x13;

        /**
         * ntag213 data size (bytes)
         */
        public const int SIZE_NTAG213 = 0x90; // 144

        /**
         * ntag215 data size (bytes)
         */
        public const int SIZE_NTAG215 = 0x1F8; // 504

        /**
         * ntag216 data size (bytes)
         */
        public const int SIZE_NTAG216 = 0x378; // 888

        /// <summary>
        /// Message of the CardNoResponseException thrown when the start page times 4 plus the data
        /// length exceeds size plus 16 bytes.
        /// </summary>
        public const String ERR_MEMORY_OUT = "Data is too long for this tag!";

        /// <summary>
        /// Reported to write listeners when the blocking write returns false instead of throwing.
        /// </summary>
        public const String ERR_WRITE_FAIL = "Write data fail!";

        public const String ERR_NO_ERROR = "No error";

        /// <summary>
        /// MIME type given to every NdefMessage built by the NDEF text write methods.
        /// </summary>
        public const String NDEF_TYPE ="text/plain";

        /// <summary>
        /// Set on each threaded longWrite call and read by its worker thread once the result is
        /// ready.
        /// </summary>
        public onReceiveLongWriteListener mOnReceiveLongWrite;

        public onReceiveNdefTextWriteListener mOnReceiveNdefTextWriteListener;

        public onReceiveNdefTextReadListener mOnReceiveNdefTextReadListener;

        public onReceiveLongReadListener mOnReceiveLongReadListener;

        public onReceiveScheduleListener mOnReceiveReadScheduleListener;

        public onReceiveScheduleListener mOnReceiveWriteScheduleListener;

        public onReceiveScheduleListener mOnReceiveNdefWriteScheduleListener;

        public onReceiveScheduleListener mOnReceiveNdefReadScheduleListener;

        /// <summary>
        /// Data size in bytes chosen from the tag header by the most recent longWrite or
        /// longWriteWithScheduleCallback; it stays 0 until one of them runs.
        /// </summary>
        public int size = 0;
        
        public Ntag21x(alvitia.nfc.DeviceManager.DeviceManager deviceManager):base(deviceManager){
            
        }

        public Ntag21x(alvitia.nfc.DeviceManager.DeviceManager deviceManager, byte[] uid, byte[] atr):base(deviceManager, uid, atr){

        }

        /**
         * Writes more than one page (4 bytes / page).<br/>
         * <strong> Before the write, the start address must be less than end Address. </strong>
         * @param startAddress the start write Address (4 bytes / page)
         * @param writeBytes write data
         */
        public virtual void longWrite(byte startAddress, in byte[] writeBytes, onReceiveLongWriteListener listener){
            // Stored before the thread starts so the worker can reach it. The caller returns at
            // once and learns the outcome only through this listener, which is called on the
            // worker thread.
            mOnReceiveLongWrite = listener;
            // A lambda cannot capture an in parameter, so the array reference is first copied into
            // a local.
            byte[] writeBytesTemp = writeBytes;
            Thread thread = new Thread(() => {
                try
                {
                    // True gives null, false gives ERR_WRITE_FAIL, and a CardNoResponseException,
                    // including the too-long check, gives its message.
                    bool b = longWrite(startAddress, writeBytesTemp);
                    if (b)
                    {
                        if (mOnReceiveLongWrite != null)
                        {
                            mOnReceiveLongWrite.onReceiveLongWrite(null);
                        }
                    }
                    else
                    {
                        if (mOnReceiveLongWrite != null)
                        {
                            mOnReceiveLongWrite.onReceiveLongWrite(ERR_WRITE_FAIL);
                        }
                    }
                }
                catch (CardNoResponseException e)
                {
                    Log.e(e.Message);
                    Log.e(e.StackTrace);
                    if (mOnReceiveLongWrite != null)
                    {
                        mOnReceiveLongWrite.onReceiveLongWrite(e.Message);
                    }
                }
            });
            thread.Start();
        }

        public virtual bool longWrite(byte startAddress, byte[] writeBytes)
        {
            // Byte 0x0E of what is read at page 0 selects the data size. Any value not listed
            // falls back to the NTAG213 size, the smallest of the three, so an unrecognized tag
            // gets the tightest limit.
            byte[] tagData = read(0x00);
            // from “00” ，“14” means all Memory size;  

            switch (tagData[0x0E])
            {
                case 0x12: // NTAG213
                    this.size = SIZE_NTAG213;
                    break;
                case 0x3E: // NTAG215
                    this.size = SIZE_NTAG215;
                    break;
                case 0x6D: // OTAG216
                case 0x6F: // OTAG216H
                    this.size = SIZE_NTAG216;
                    break;
                default:
                    this.size = SIZE_NTAG213;
                    break;
            }

            // The limit adds 16 bytes for the four pages before user data, so startAddress counts
            // from page 0. On an NTAG213 starting at page 4, 144 bytes gives 144 + 16 = 160, which
            // is allowed, while 145 bytes is rejected.
            if (writeBytes.Length + startAddress * 4 > size + 0x10)
            {
                throw new CardNoResponseException(ERR_MEMORY_OUT);
            }

            int startPage = startAddress & 0xFF;
            byte[] tempBytes = new byte[192]; // 48 pages

            int indexA = 0;
            // indexA counts pages already sent, and full 48-page (192-byte) chunks are written
            // while at least 48 whole pages remain. For 200 bytes at page 4, 200/4 = 50, so one
            // chunk goes to page 4 and the loop stops at indexA = 48.
            for (indexA = 0; !(indexA + 48 > writeBytes.Length / 4); indexA += 48)
            {
                Array.Copy(writeBytes, indexA * 4, tempBytes, 0, 192);
                bool b = longWriteSingle((byte)(startPage & 0xFF), tempBytes);
                if (!b)
                {
                    // A failed chunk stops the write at once, and the chunks written before it are
                    // left on the tag.
                    return false;
                }
                startPage += 48;
            }

            // The rest, Length % 192 bytes, is taken from offset indexA*4; in the 200-byte example
            // that is 8 bytes written at page 52. Lengths that are not a multiple of 4 also end
            // here, passed as a short array.
            if (writeBytes.Length % 192 > 0)
            {
                tempBytes = new byte[writeBytes.Length % 192];
                Array.Copy(writeBytes, indexA * 4, tempBytes, 0, writeBytes.Length % 192);
                bool b = longWriteSingle((byte)(startPage & 0xFF), tempBytes);
                if (!b)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Writes more than one page (4 bytes / page).<br/>
        /// <strong> Before the write, the start address must be less than end Address. </strong>
        /// </summary>
        /// <param name="writeBytes"> write data </param>
        /// <param name="listener"> progress callback </param>
        /// <param name="startAddress"> the start write Address (4 bytes / page) </param>
        public virtual bool longWriteWithScheduleCallback(byte startAddress, byte[] writeBytes, onReceiveScheduleListener listener)
        {
            // Uses the same sizing, size check and chunking as longWrite and runs on the caller's
            // thread, reporting percentages to this listener between chunks.
            mOnReceiveWriteScheduleListener = listener;
            byte[] tagData = read(0x00);
            // from “00” ，“14” means all Memory size;  

            switch (tagData[0x0E])
            {
                case 0x12: // NTAG213
                    this.size = SIZE_NTAG213;
                    break;
                case 0x3E: // NTAG215
                    this.size = SIZE_NTAG215;
                    break;
                case 0x6D: // OTAG216
                case 0x6F: // OTAG216H
                    this.size = SIZE_NTAG216;
                    break;
                default:
                    this.size = SIZE_NTAG213;
                    break;
            }

            if (writeBytes.Length + startAddress * 4 > size + 0x10)
            {
                throw new CardNoResponseException(ERR_MEMORY_OUT);
            }

            int startPage = startAddress & 0xFF;
            byte[] tempBytes = new byte[192]; // 48 pages

            int indexA = 0;
            for (indexA = 0; !(indexA + 48 > writeBytes.Length / 4); indexA += 48)
            {
                Array.Copy(writeBytes, indexA * 4, tempBytes, 0, 192);
                bool b = longWriteSingle((byte)(startPage & 0xFF), tempBytes);
                if (!b)
                {
                    return false;
                }
                // Mid-way percentages count the pages written so far and are sent only while data
                // remains. After success a final 100 always follows.
                if ((indexA + 48) * 4 < writeBytes.Length && mOnReceiveWriteScheduleListener != null)
                {
                    // The value is pages sent times 4 bytes times 100 over total bytes, so for 400
                    // bytes the calls are 48 and 96, followed by the final 100.
                    mOnReceiveWriteScheduleListener.onReceiveSchedule(((indexA + 48) * 400 / writeBytes.Length));
                }
                startPage += 48;
            }

            if (writeBytes.Length % 192 > 0)
            {
                tempBytes = new byte[writeBytes.Length % 192];
                Array.Copy(writeBytes, indexA * 4, tempBytes, 0, writeBytes.Length % 192);
                bool b = longWriteSingle((byte)(startPage & 0xFF), tempBytes);
                if (!b)
                {
                    return false;
                }
            }
            if (mOnReceiveWriteScheduleListener != null)
            {
                mOnReceiveWriteScheduleListener.onReceiveSchedule(100);
            }
            return true;
        }


        public virtual void longRead(byte startAddress, byte endAddress, onReceiveLongReadListener listener)
        {
            // Follows the same threading pattern as the longWrite overload: success is reported as
            // (true, data), and a CardNoResponseException is logged and reported as (false, null).
            mOnReceiveLongReadListener = listener;
            Thread thread = new Thread(() => {
                try
                {
                    byte[] b = longRead(startAddress, endAddress);
                    if (mOnReceiveLongReadListener != null)
                    {
                        mOnReceiveLongReadListener.onReceiveLongRead(true, b);
                    }
                }
                catch (CardNoResponseException e)
                {
                    Log.e(e.Message);
                    Log.e(e.StackTrace);
                    if (mOnReceiveLongReadListener != null)
                    {
                        mOnReceiveLongReadListener.onReceiveLongRead(false, null);
                    }
                }
            });
            thread.Start();
        }

        /// <summary>
        /// Reads more than one page (4 bytes / page). <br/>
        /// <strong> Before the readm start address must be less than end Address. </strong>
        /// </summary>
        public virtual byte[] longRead(byte startAddress, byte endAddress)
        {
            // Both addresses are inclusive page numbers compared as unsigned values, and equal
            // values read a single page. A start after the end throws CardNoResponseException
            // before any card access.
            if ((startAddress & 0xFF) > (endAddress & 0xFF))
            {
                throw new CardNoResponseException("Start Address must be smaller than end Address");
            }
            // One 4-byte slot per page: start 4 and end 103 give 100 pages, or 400 bytes.
            byte[] retData = new byte[((endAddress & 0xFF) - (startAddress & 0xFF) + 1) * 4];

            int retIndex = 0;
            int currStartAddress = startAddress & 0xFF;
            int currEndAddress = currStartAddress + 48 - 1;

            if ((endAddress & 0xFF) - (startAddress & 0xFF) + 1 >= 48)
            {
                // Whole 48-page chunks are read while the chunk's last page stays within range. In
                // the example, pages 4-51 and 52-99 are read, leaving currStartAddress at 100.
                while (!(currEndAddress > (endAddress & 0xFF)))
                {
                    byte[] tempBytes = longReadSingle((byte)currStartAddress, 48);
                    Array.Copy(tempBytes, 0, retData, retIndex, tempBytes.Length);
                    retIndex += 192;
                    currStartAddress = ((currEndAddress & 0xFF) + 1);
                    currEndAddress = currEndAddress + 48;
                }
            }
            // These are the pages left after the whole chunks, 100 % 48 = 4 in the example, read
            // from page 100; only rem*4 bytes are copied.
            int rem = ((endAddress & 0xFF) - (startAddress & 0xFF) + 1) % 48;
            if (rem != 0)
            {
                byte[] tempBytes = longReadSingle((byte)(currStartAddress & 0xFF), rem);
                Array.Copy(tempBytes, 0, retData, retIndex, rem * 4);
            }
            return retData;
        }

        /// <summary>
        /// Reads more than one page (4 bytes / page). <br/>
        /// <strong> Before the readm start address must be less than end Address. </strong>
        /// </summary>
        /// <param name="listener">progress callback</param>
        public virtual byte[] longReadWithScheduleCallback(byte startAddress, byte endAddress, onReceiveScheduleListener listener)
        {
            // Uses the same algorithm as longRead on the caller's thread, reporting progress after
            // each full chunk.
            mOnReceiveReadScheduleListener = listener;
            if ((startAddress & 0xFF) > (endAddress & 0xFF))
            {
                throw new CardNoResponseException("Start Address must be smaller than end Address");
            }
            byte[] retData = new byte[((endAddress & 0xFF) - (startAddress & 0xFF) + 1) * 4];

            int retIndex = 0;
            int currStartAddress = startAddress & 0xFF;
            int currEndAddress = currStartAddress + 48 - 1;

            if ((endAddress & 0xFF) - (startAddress & 0xFF) + 1 >= 48)
            {
                while (!(currEndAddress > (endAddress & 0xFF)))
                {
                    byte[] tempBytes = longReadSingle((byte)currStartAddress, 48);
                    Array.Copy(tempBytes, 0, retData, retIndex, tempBytes.Length);
                    retIndex += 192;
                    currStartAddress = ((currEndAddress & 0xFF) + 1);
                    currEndAddress = currEndAddress + 48;
                    if (mOnReceiveReadScheduleListener != null)
                    {
                        // Mid-way percentages are sent only while bytes remain, so 100 comes only
                        // from the final call; 400 bytes yields 48, then 96, then 100.
                        if (retIndex != 0 && retIndex < retData.Length)
                        {
                            mOnReceiveReadScheduleListener.onReceiveSchedule((retIndex * 100 / retData.Length));
                        }
                    }
                }
            }
            int rem = ((endAddress & 0xFF) - (startAddress & 0xFF) + 1) % 48;
            if (rem != 0)
            {
                byte[] tempBytes = longReadSingle((byte)(currStartAddress & 0xFF), rem);
                Array.Copy(tempBytes, 0, retData, retIndex, rem * 4);
            }
            if (mOnReceiveReadScheduleListener != null)
            {
                mOnReceiveReadScheduleListener.onReceiveSchedule(100);
            }
            return retData;
        }

        /// <summary>
        /// NFCForum Type 2 Tag <br/>
        /// block 00 - information <br/>
        /// block 01 - lock bytes <br/>
        /// block 02 - capability container <br/>
        /// block 03 - NDEF Message TLD <br/>...
        /// </summary>
        /// <param name="text"> write data in NDEF Message </param>
        /// <param name="listener"> write result callback </param>
        public virtual void NdefTextWrite(String text, onReceiveNdefTextWriteListener listener)
        {
            // Threaded wrapper around NdefTextWrite with the same outcomes as the threaded
            // longWrite: null, ERR_WRITE_FAIL or the exception message.
            mOnReceiveNdefTextWriteListener = listener;
            Thread thread = new Thread(() => {
                try
                {
                    bool b = NdefTextWrite(text);
                    if (b)
                    {
                        if (mOnReceiveNdefTextWriteListener != null)
                        {
                            mOnReceiveNdefTextWriteListener.onReceiveNdefTextWrite(null);
                        }
                    }
                    else
                    {
                        if (mOnReceiveNdefTextWriteListener != null)
                        {
                            mOnReceiveNdefTextWriteListener.onReceiveNdefTextWrite(ERR_WRITE_FAIL);
                        }
                    }
                }
                catch (CardNoResponseException e)
                {
                    Log.e(e.Message);
                    Log.e(e.StackTrace);
                    if (mOnReceiveNdefTextWriteListener != null)
                    {
                        mOnReceiveNdefTextWriteListener.onReceiveNdefTextWrite(e.Message);
                    }
                }
            });
            thread.Start();

        }

        /// <summary>
        /// NFCForum Type 2 Tag <br/>
        /// block 00 - information <br/>
        /// block 01 - lock bytes <br/>
        /// block 02 - capability container <br/>
        /// block 03 - NDEF Message TLD <br/>...
        /// </summary>
        /// <param name="text"> write data in NDEF Message </param>
        public virtual bool NdefTextWrite(String text)
        {
            // Writing starts at page 4, after the four header pages listed above, so the TLV bytes
            // may fill the whole data size. That size is read from the tag again on every call.
            return longWrite(4, new NdefMessage(NDEF_TYPE, System.Text.Encoding.UTF8.GetBytes(text)).toTlvBytes());
        }


        /// <summary>
        /// NFCForum Type 2 Tag <br/>
        /// block 00 - information <br/>
        /// block 01 - lock bytes <br/>
        /// block 02 - capability container <br/>
        /// block 03 - NDEF Message TLD <br/>...
        /// </summary>
        /// <param name="text">write data in NDEF Message </param>
        /// <param name="listener">progress callback</param>
        public virtual bool NdefTextWriteWithScheduleCallback(String text, onReceiveScheduleListener listener)
        {
            // Unlike the listener overload of NdefTextWrite, this runs on the caller's thread and
            // returns when the write ends; progress comes from longWriteWithScheduleCallback.
            return longWriteWithScheduleCallback(4, new NdefMessage(NDEF_TYPE, System.Text.Encoding.UTF8.GetBytes(text)).toTlvBytes(), listener);
        }
        /// <summary>
        /// Result of the threaded longRead: isSuc is false and returnBytes is null when a
        /// CardNoResponseException occurred.
        /// </summary>
        public interface onReceiveLongReadListener
        {
            void onReceiveLongRead(bool isSuc, byte[] returnBytes);
        }

        /// <summary>
        /// error is null on success; otherwise it is ERR_WRITE_FAIL or an exception message such as
        /// ERR_MEMORY_OUT.
        /// </summary>
        public interface onReceiveLongWriteListener
        {
            void onReceiveLongWrite(String error);
        }

        public interface onReceiveNdefTextReadListener
        {
            void onReceiveNdefTextRead(String error, String returnString);
        }

        /// <summary>
        /// Uses the same error convention as onReceiveLongWriteListener: null means the NDEF text
        /// was written.
        /// </summary>
        public interface onReceiveNdefTextWriteListener
        {
            void onReceiveNdefTextWrite(String error);
        }

        /// <summary>
        /// rate is a percentage up to 100, and the callers here send 100 last after a successful
        /// transfer.
        /// </summary>
        public interface onReceiveScheduleListener
        {
            void onReceiveSchedule(int rate);
        }
    }
}
