// The one card the stand-in reader holds: loaded from the JSON card file (all byte values are hex
// strings), with its state (written memory, locks, authentication) kept in memory only. Each
// method answers one kind of request from that state; null means a failure status.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace NfcReader
{
    public sealed class Card
    {
        private sealed class App
        {
            public byte[] Aid, Fci;
            public long? Balance;
            public readonly Dictionary<int, List<byte[]>> Records = new Dictionary<int, List<byte[]>>();
        }

        private sealed class Service
        {
            public byte[] KeyVersion;
            public byte[][] Blocks;
        }

        private static readonly byte[] Empty = new byte[0];
        private static readonly byte[] DefaultTrailer = Convert.FromHexString("FFFFFFFFFFFFFF078069FFFFFFFFFFFF");
        // ID text fields in card order with their widths in bytes (UTF-16LE, space padded);
        // 36 reserved bytes of spaces follow, 256 bytes in all.
        private static readonly string[] IdFields = { "name", "sex", "nation", "birth", "address", "idNumber", "authority", "validFrom", "validTo" };
        private static readonly int[] IdWidths = { 30, 2, 4, 16, 70, 36, 30, 16, 16 };

        public int Type;
        public bool Reported;      // card-found already sent by auto search
        private byte[] uid = Empty, ats = Empty;
        // CPU cards (1, 7)
        private readonly List<App> apps = new List<App>();
        private App selected;
        // memory cards: Mifare 16-byte blocks, ISO15693 4-byte blocks, NTAG 4-byte pages
        private byte[] memory = Empty;
        private int blockSize = 4, blockCount;
        private readonly HashSet<int> locked = new HashSet<int>();
        // Mifare
        private int authSector = -1;
        private byte pendingOp;    // a WRITE or value command waiting for its second exchange
        private int pendingBlock;
        private bool bufferValid;
        private uint buffer;
        private byte bufferAddr;
        // NTAG
        private byte[] version, password, pack, counter;
        // FeliCa
        private byte mode;
        private byte[] systemCode;
        public byte[] SuicaBalance;
        private readonly Dictionary<string, Service> services = new Dictionary<string, Service>();
        private Service firstService;
        private List<byte> felicaParts;
        // ID card (2)
        public byte[] Serial;
        private byte[] idText;

        public static Card Load(string path)
        {
            JsonDocumentOptions options = new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };
            using (JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path), options))
            {
                JsonElement root = doc.RootElement;
                JsonElement e;
                Card c = new Card();
                c.Type = root.GetProperty("type").GetInt32();
                c.uid = Hex(root, "uid") ?? Empty;
                c.ats = Hex(root, "ats") ?? Empty;

                if (root.TryGetProperty("apps", out e))
                {
                    foreach (JsonElement a in e.EnumerateArray())
                    {
                        App app = new App { Aid = Hex(a, "aid") ?? Empty, Fci = Hex(a, "fci") ?? Empty };
                        JsonElement v;
                        if (a.TryGetProperty("balance", out v))
                            app.Balance = v.GetInt64();
                        if (a.TryGetProperty("records", out v))
                            foreach (JsonProperty sfi in v.EnumerateObject())
                            {
                                List<byte[]> list = new List<byte[]>();
                                foreach (JsonElement r in sfi.Value.EnumerateArray())
                                    list.Add(HexOf(r));
                                app.Records[int.Parse(sfi.Name)] = list;
                            }
                        c.apps.Add(app);
                    }
                }

                if (c.Type == 4 || c.Type == 5 || c.Type == 6)
                {
                    c.blockSize = c.Type == 4 ? 16 : 4;
                    c.blockCount = root.TryGetProperty("blockCount", out e) ? e.GetInt32() : c.Type == 4 ? 64 : c.Type == 5 ? 28 : 45;
                    c.memory = new byte[c.blockCount * c.blockSize];
                    if (c.Type == 4)
                        for (int t = 3; t < c.blockCount; t += 4)
                            Array.Copy(DefaultTrailer, 0, c.memory, t * 16, 16);
                    if (root.TryGetProperty("blocks", out e))
                    {
                        foreach (JsonProperty b in e.EnumerateObject())
                        {
                            // A value longer than one block goes on into the blocks after it.
                            byte[] bytes = HexOf(b.Value);
                            int index = int.Parse(b.Name);
                            int start = index * c.blockSize;
                            int end = (start + bytes.Length + c.blockSize - 1) / c.blockSize * c.blockSize;
                            if (index < 0 || index >= c.blockCount || end > c.memory.Length)
                                throw new InvalidDataException("block " + b.Name + " does not fit in " + c.blockCount + " blocks");
                            Array.Clear(c.memory, start, Math.Max(end - start, c.blockSize));
                            Array.Copy(bytes, 0, c.memory, start, bytes.Length);
                        }
                    }
                    if (root.TryGetProperty("locked", out e))
                        foreach (JsonElement l in e.EnumerateArray())
                            c.locked.Add(l.GetInt32());
                }

                c.version = Hex(root, "version");
                c.password = Hex(root, "password");
                c.pack = Hex(root, "pack");
                c.counter = Hex(root, "counter");

                if (root.TryGetProperty("mode", out e))
                    c.mode = e.GetByte();
                c.systemCode = Hex(root, "systemCode");
                c.SuicaBalance = Hex(root, "suicaBalance");
                if (root.TryGetProperty("services", out e))
                {
                    foreach (JsonProperty s in e.EnumerateObject())
                    {
                        List<byte[]> blocks = new List<byte[]>();
                        JsonElement v;
                        if (s.Value.TryGetProperty("blocks", out v))
                            foreach (JsonElement b in v.EnumerateArray())
                            {
                                byte[] block = new byte[16];
                                byte[] bytes = HexOf(b);
                                Array.Copy(bytes, block, Math.Min(16, bytes.Length));
                                blocks.Add(block);
                            }
                        Service service = new Service { KeyVersion = Hex(s.Value, "keyVersion") ?? new byte[2], Blocks = blocks.ToArray() };
                        c.services[Convert.ToHexString(Convert.FromHexString(s.Name))] = service;
                        if (c.firstService == null)
                            c.firstService = service;
                    }
                }

                c.Serial = Hex(root, "serial") ?? new byte[8];
                c.idText = new byte[256];
                for (int i = 0; i < 256; i += 2)
                    c.idText[i] = 0x20;
                for (int f = 0, pos = 0; f < IdFields.Length; pos += IdWidths[f], f++)
                {
                    if (!root.TryGetProperty(IdFields[f], out e))
                        continue;
                    byte[] text = Encoding.Unicode.GetBytes(e.GetString());
                    Array.Copy(text, 0, c.idText, pos, Math.Min(text.Length, IdWidths[f]));
                }
                return c;
            }
        }

        /// <summary>Card-found data: [type][uid][ats].</summary>
        public byte[] FoundData()
        {
            return Concat(new byte[] { (byte)Type }, uid, ats);
        }

        // ---- CPU cards (1, 7): 0x6F ----

        public byte[] CpuApdu(byte[] a)
        {
            if (a.Length >= 5 && a[0] == 0x00 && a[1] == 0xA4 && a[2] == 0x04 && a[3] == 0x00 && a.Length >= 5 + a[4])
            {
                byte[] aid = Slice(a, 5, a[4]);
                foreach (App app in apps)
                {
                    if (Same(app.Aid, aid))
                    {
                        selected = app;
                        return Concat(app.Fci, Sw(0x90, 0x00));
                    }
                }
                return Sw(0x6A, 0x82);
            }
            if (a.Length >= 4 && a[0] == 0x00 && a[1] == 0xB2)
            {
                List<byte[]> records;
                if (selected != null && a[2] >= 1 && selected.Records.TryGetValue(a[3] >> 3, out records) && a[2] <= records.Count)
                    return Concat(records[a[2] - 1], Sw(0x90, 0x00));
                return Sw(0x6A, 0x83);
            }
            if (a.Length == 5 && a[0] == 0x80 && a[1] == 0x5C && a[2] == 0x00 && a[3] == 0x02 && a[4] == 0x04)
            {
                if (selected == null || selected.Balance == null)
                    return Sw(0x6D, 0x00);
                long b = selected.Balance.Value;
                return new byte[] { (byte)(b >> 24), (byte)(b >> 16), (byte)(b >> 8), (byte)b, 0x90, 0x00 };
            }
            if (a.Length == 5 && a[0] == 0x00 && a[1] == 0x84 && a[2] == 0x00 && a[3] == 0x00)
                return Program.Challenge(a[4]);
            return Sw(0x6D, 0x00);
        }

        // ---- ISO14443-B ID card (2): 0x7F BPDU, 0x33 SAM-V APDU ----

        public byte[] Bpdu(byte[] a)
        {
            if (Same(a, new byte[] { 0x00, 0x36, 0x00, 0x00, 0x08 }))
                return Concat(Serial, Sw(0x90, 0x00));
            return Sw(0x6D, 0x00);
        }

        public byte[] SamVApdu(byte[] a)
        {
            if (a.Length == 5 && a[0] == 0x00 && a[1] == 0xB0)
            {
                int offset = (a[2] << 8) | a[3];
                int le = a[4] == 0 ? 256 : a[4];
                if (offset + le > idText.Length)
                    return Sw(0x6B, 0x00);
                return Concat(Slice(idText, offset, le), Sw(0x90, 0x00));
            }
            return Sw(0x6D, 0x00);
        }

        // ---- Mifare Classic (4): 0x40 auth, 0x41 data exchange ----

        public byte[] MifareAuth(byte[] d)
        {
            authSector = -1;
            pendingOp = 0;
            if (d.Length < 8 || (d[1] != 0x0A && d[1] != 0x0B))
                return null;
            int sector = d[0] / 4;
            int trailer = sector * 4 + 3;
            if (trailer >= blockCount)
                return null;
            byte[] key = Slice(memory, trailer * 16 + (d[1] == 0x0A ? 0 : 10), 6);
            if (!Same(key, Slice(d, 2, 6)))
                return null;
            authSector = sector;
            return Empty;
        }

        public byte[] MifareExchange(byte[] d)
        {
            if (d.Length == 0)
                return null;
            if (pendingOp != 0)
            {
                byte op = pendingOp;
                pendingOp = 0;
                if (op == 0xA0)
                {
                    if (d.Length != 16)
                        return null;
                    Array.Copy(d, 0, memory, pendingBlock * 16, 16);
                    return Empty;
                }
                byte[] source = Slice(memory, pendingBlock * 16, 16);
                if (d.Length != 4 || !IsValueBlock(source))
                    return null;
                uint value = ReadLe(source, 0), operand = ReadLe(d, 0);
                buffer = op == 0xC1 ? value + operand : op == 0xC0 ? value - operand : value;
                bufferAddr = source[12];
                bufferValid = true;
                return Empty;
            }
            if (d[0] == 0x40) // PERSONALIZE UID
                return Empty;
            if (d.Length < 2 || authSector < 0 || d[1] >= blockCount || d[1] / 4 != authSector)
                return null;
            int block = d[1];
            switch (d[0])
            {
                case 0x30: // READ
                    return Slice(memory, block * 16, 16);
                case 0xA0: // WRITE
                case 0xC0: // DECREMENT
                case 0xC1: // INCREMENT
                case 0xC2: // RESTORE
                    pendingOp = d[0];
                    pendingBlock = block;
                    return Empty;
                case 0xB0: // TRANSFER
                    if (!bufferValid)
                        return null;
                    byte[] v = new byte[16];
                    for (int i = 0; i < 4; i++)
                    {
                        v[i] = v[8 + i] = (byte)(buffer >> (8 * i));
                        v[4 + i] = (byte)~v[i];
                    }
                    v[12] = v[14] = bufferAddr;
                    v[13] = v[15] = (byte)~bufferAddr;
                    Array.Copy(v, 0, memory, block * 16, 16);
                    return Empty;
                default:
                    return null;
            }
        }

        private static bool IsValueBlock(byte[] b)
        {
            for (int i = 0; i < 4; i++)
                if (b[i] != b[8 + i] || b[4 + i] != (byte)~b[i])
                    return false;
            return b[12] == b[14] && b[13] == b[15] && b[12] == (byte)~b[13];
        }

        // ---- Ultralight / NTAG (6): 0xD0 raw command, 0xD1 long read, 0xD2 long write ----

        public byte[] UltralightCommand(byte[] d)
        {
            if (d.Length == 0)
                return null;
            switch (d[0])
            {
                case 0x30: // READ: 4 pages
                    return d.Length == 2 ? Pages(d[1], 4) : null;
                case 0xA2: // WRITE: 1 page
                    return d.Length == 6 ? WritePages(d[1], Slice(d, 2, 4)) : null;
                case 0x3A: // FAST_READ start..end
                    return d.Length == 3 && d[2] >= d[1] ? Pages(d[1], d[2] - d[1] + 1) : null;
                case 0x60: // GET_VERSION
                    return version;
                case 0x39: // READ_CNT
                    return counter;
                case 0x1B: // PWD_AUTH
                    if (d.Length != 5 || password == null || !Same(Slice(d, 1, 4), password))
                        return null;
                    return pack ?? new byte[2];
                default:
                    return null;
            }
        }

        public byte[] UltralightLongRead(byte[] d)
        {
            return d.Length == 2 ? Pages(d[0], d[1]) : null;
        }

        public byte[] UltralightLongWrite(byte[] d)
        {
            return d.Length >= 1 ? WritePages(d[0], Slice(d, 1, d.Length - 1)) : null;
        }

        private byte[] Pages(int start, int count)
        {
            if (start >= blockCount || start + count > blockCount)
                return null;
            return Slice(memory, start * 4, count * 4);
        }

        private byte[] WritePages(int start, byte[] bytes)
        {
            if (start >= blockCount || start * 4 + bytes.Length > memory.Length)
                return null;
            Array.Copy(bytes, 0, memory, start * 4, bytes.Length);
            return Empty;
        }

        // ---- ISO15693 (5): 0xE0..0xE4 [uid8][addr]..., 0xE5 raw command ----

        public byte[] Iso15693(byte cmd, byte[] d)
        {
            if (cmd == 0xE5)
                return Iso15693Raw(d);
            if (d.Length < 9 || !Same(Slice(d, 0, 8), uid))
                return null;
            int addr = d[8];
            int number = d.Length > 9 ? d[9] : 0;
            switch (cmd)
            {
                case 0xE0: // read single
                    return addr < blockCount ? Concat(new byte[1], Slice(memory, addr * 4, 4)) : null;
                case 0xE1: // read multiple
                    if (d.Length != 10 || number == 0 || addr + number > blockCount)
                        return null;
                    return Concat(new byte[1], Slice(memory, addr * 4, number * 4));
                case 0xE2: // write single
                    return d.Length == 13 ? WriteBlocks(addr, 1, Slice(d, 9, 4)) : null;
                case 0xE3: // write multiple
                    return d.Length == 10 + 4 * number ? WriteBlocks(addr, number, Slice(d, 10, 4 * number)) : null;
                case 0xE4: // lock
                    if (d.Length != 9 || addr >= blockCount)
                        return null;
                    locked.Add(addr);
                    return Empty;
                default:
                    return null;
            }
        }

        private byte[] WriteBlocks(int addr, int number, byte[] bytes)
        {
            if (number == 0 || addr + number > blockCount)
                return null;
            for (int i = addr; i < addr + number; i++)
                if (locked.Contains(i))
                    return null;
            Array.Copy(bytes, 0, memory, addr * 4, bytes.Length);
            return Empty;
        }

        /// <summary>[flags][command][uid8 when flags has 0x20][parameters] → [response flags][data].
        /// READ SINGLE BLOCK (0x20) is modelled, with the block security status first when flags
        /// has 0x40; other commands get the "not supported" error [01][01].</summary>
        private byte[] Iso15693Raw(byte[] d)
        {
            if (d.Length < 2)
                return null;
            int pos = 2;
            if ((d[0] & 0x20) != 0)
            {
                if (d.Length < 10 || !Same(Slice(d, 2, 8), uid))
                    return null;
                pos = 10;
            }
            if (d[1] != 0x20)
                return new byte[] { 0x01, 0x01 };
            if (d.Length != pos + 1 || d[pos] >= blockCount)
                return null;
            int addr = d[pos];
            byte[] security = (d[0] & 0x40) != 0 ? new byte[] { (byte)(locked.Contains(addr) ? 1 : 0) } : Empty;
            return Concat(new byte[1], security, Slice(memory, addr * 4, 4));
        }

        // ---- FeliCa (3): 0xF0 Suica balance, 0xF1 block read, 0xF2 command parts ----

        public byte[] FeliCaRead(byte[] d)
        {
            if (d.Length < 3 || systemCode == null || !Same(Slice(d, 0, 2), systemCode) || firstService == null)
                return null;
            int block = d[d.Length - 1];
            return block < firstService.Blocks.Length ? (byte[])firstService.Blocks[block].Clone() : null;
        }

        /// <summary>[wOptionH][wOptionL][wN][part]: parts with 0x8000 are buffered (0x8000 alone
        /// starts the buffer); the part with 0x4000 alone ends it, and wOption 0 is a whole
        /// command. The collected command then runs.</summary>
        public byte[] FeliCaPart(byte[] d)
        {
            if (d.Length < 3)
                return null;
            int option = (d[0] << 8) | d[1];
            byte[] part = Slice(d, 3, d.Length - 3);
            if ((option & 0x8000) != 0)
            {
                if ((option & 0x4000) == 0 || felicaParts == null)
                    felicaParts = new List<byte>();
                felicaParts.AddRange(part);
                return Empty;
            }
            List<byte> command = (option & 0x4000) != 0 && felicaParts != null ? felicaParts : new List<byte>();
            command.AddRange(part);
            felicaParts = null;
            return FeliCaCommand(command.ToArray());
        }

        private byte[] FeliCaCommand(byte[] c)
        {
            if (c.Length == 0)
                return null;
            if (c[0] == 0x04) // request response
                return new byte[] { mode };
            if (c.Length < 2)
                return null;
            int n = c[1];
            if (c[0] == 0x02) // request service: [n][key version per service]
            {
                if (c.Length != 2 + 2 * n)
                    return null;
                List<byte> answer = new List<byte> { (byte)n };
                for (int i = 0; i < n; i++)
                {
                    Service s;
                    answer.AddRange(services.TryGetValue(ServiceKey(c, 2 + 2 * i), out s) ? s.KeyVersion : new byte[] { 0xFF, 0xFF });
                }
                return answer.ToArray();
            }
            if (c[0] != 0x06 && c[0] != 0x08)
                return null;
            // [n][service codes][blocks][block list][data for a write]
            int pos = 2 + 2 * n;
            if (c.Length < pos + 1)
                return null;
            int blocks = c[pos++];
            int[] serviceIndex = new int[blocks], blockNumber = new int[blocks];
            for (int i = 0; i < blocks; i++)
            {
                bool shortForm = pos < c.Length && (c[pos] & 0x80) != 0;
                if (pos + (shortForm ? 2 : 3) > c.Length)
                    return null;
                serviceIndex[i] = c[pos] & 0x0F;
                blockNumber[i] = shortForm ? c[pos + 1] : c[pos + 1] | (c[pos + 2] << 8);
                pos += shortForm ? 2 : 3;
            }
            if (c.Length != pos + (c[0] == 0x08 ? 16 * blocks : 0))
                return null;
            Service[] target = new Service[blocks];
            for (int i = 0; i < blocks; i++)
            {
                if (serviceIndex[i] >= n || !services.TryGetValue(ServiceKey(c, 2 + 2 * serviceIndex[i]), out target[i])
                    || blockNumber[i] >= target[i].Blocks.Length)
                    return new byte[] { 0x01, 0xA8 };
            }
            if (c[0] == 0x08)
            {
                for (int i = 0; i < blocks; i++)
                    Array.Copy(c, pos + 16 * i, target[i].Blocks[blockNumber[i]], 0, 16);
                return new byte[] { 0x00, 0x00 };
            }
            List<byte> read = new List<byte> { 0x00, 0x00, (byte)blocks };
            for (int i = 0; i < blocks; i++)
                read.AddRange(target[i].Blocks[blockNumber[i]]);
            return read.ToArray();
        }

        private static string ServiceKey(byte[] c, int offset)
        {
            return Convert.ToHexString(c, offset, 2);
        }

        // ---- helpers ----

        public static byte[] Sw(byte sw1, byte sw2)
        {
            return new byte[] { sw1, sw2 };
        }

        private static byte[] Hex(JsonElement e, string name)
        {
            JsonElement v;
            return e.TryGetProperty(name, out v) && v.ValueKind == JsonValueKind.String ? HexOf(v) : null;
        }

        private static byte[] HexOf(JsonElement v)
        {
            StringBuilder s = new StringBuilder();
            foreach (char ch in v.GetString())
                if (!char.IsWhiteSpace(ch))
                    s.Append(ch);
            return Convert.FromHexString(s.ToString());
        }

        private static uint ReadLe(byte[] b, int offset)
        {
            return (uint)(b[offset] | (b[offset + 1] << 8) | (b[offset + 2] << 16) | (b[offset + 3] << 24));
        }

        private static byte[] Slice(byte[] b, int offset, int count)
        {
            byte[] r = new byte[count];
            Array.Copy(b, offset, r, 0, count);
            return r;
        }

        private static bool Same(byte[] a, byte[] b)
        {
            return a != null && b != null && a.AsSpan().SequenceEqual(b);
        }

        private static byte[] Concat(params byte[][] parts)
        {
            List<byte> r = new List<byte>();
            foreach (byte[] p in parts)
                r.AddRange(p);
            return r.ToArray();
        }
    }
}
