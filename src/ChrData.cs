/*
 * Reads and rewrites a character file laid out as a PNG image, a fixed 858-byte block (20-byte
 * header, sex byte, two 260-byte encoded names, 317 trait bytes), a second PNG, and any trailing
 * bytes. Every property except Path, and SetData, calls LoadData first. LoadData reads and splits
 * the file once and caches the pieces in fields guarded by the read flag. Trait properties map
 * single bytes of the 317-byte block to label strings. Save reassembles the pieces in the same
 * order, moves any existing file to a numbered backup, then writes the new bytes.
 */
using System;
using System.IO;
using System.Text;
using System.Collections.Generic;

namespace JGChrData {
    /// <summary>
    /// Handles reading and writing of character data files
    /// </summary>
    public class ChrData {
        /// <summary>
        /// Set only after a complete parse; if LoadData throws, it stays false and the next access
        /// retries the load.
        /// </summary>
        bool read;
        string path;
        DateTime ftime;

        byte sex;
        string lname; //姓
        /// <summary>
        /// Holds the 260 encoded bytes as read; Save re-encodes lname and fname instead of writing
        /// these arrays.
        /// </summary>
        public byte[] lnameRaw;
        string fname; //名
        public byte[] fnameRaw;

        byte[] mainPng;
        byte[] header;
        byte[] chrData;
        byte[] subPng;
        /// <summary>
        /// Everything after the second image's IEND chunk, kept as is so Save reproduces it; may be
        /// empty.
        /// </summary>
        byte[] tail;

        public string Path {
            get { return path; }
            // Changing Path after a load does not reload; Save then writes the cached data to the
            // new path.
            set { path = value; }
        }

        public DateTime FTime {
            get {
                LoadData();
                return ftime;
            }
        }

        public byte Sex {
            get {
                LoadData();
                return sex;
            }
            // Loading before assigning matters: otherwise a later lazy load would overwrite the
            // assigned value with the file's.
            set { LoadData(); sex = value; }
        }

        public string LName {
            get {
                LoadData();
                return lname;
            }
            set { LoadData(); lname = value; }
        }

        public string FName {
            get {
                LoadData();
                return fname;
            }
            set { LoadData(); fname = value; }
        }

        public string FullName {
            get {
                LoadData();
                return lname + fname;
            }
        }

        public byte[] MainPng {
            get {
                LoadData();
                return mainPng;
            }
        }

        public byte[] SubPng {
            get {
                LoadData();
                return subPng;
            }
        }

        public byte[] Data {
            get {
                LoadData();
                return chrData;
            }
        }

        // Accessors for character traits
        public string Persona {
            get {
                string[] labels = { "甘", "我", "妾", "快", "純", "暗", "捻", "儚", "緩", "臆", "凡", "荒", "楽", "律", "猥", "静", "穏", "武", "姉", "皇", "麗", "軟", "爽", "鋭", "侠", "冷" };
                LoadData();
                // Byte 0 indexes the 26-entry table directly, so a value of 26 or more throws
                // IndexOutOfRangeException.
                return labels[chrData[0]];
            }
        }
        public string Bust {
            get {
                string[] labels = { "貧乳", "普乳", "巨乳" };
                LoadData();
                return labels[chrData[3]];
            }
        }
        public string Virgin {
            get {
                string ret = "";
                LoadData();
                if (chrData[7] != 0) ret += "非";
                // Uses the sex byte cached by LoadData: 0 selects the first suffix, any other
                // value the second.
                ret += sex == 0 ? "童貞" : "処女";
                return ret;
            }
        }

        public string Club {
            get {
                string[] labels = { "野球部", "剣道部", "水泳部", "陸上部", "バレー部", "テニス部" };
                LoadData();
                return labels[chrData[8]];
            }
        }

        public string Target {
            get {
                string[] labels = { "異性愛", "同性愛", "両性愛" };
                LoadData();
                // Target, Defense, Offense, Initiative, Chasity and Sociability read bytes 49, 50,
                // 51, 52, 53 and 54 respectively, so Offense and Defense are not in byte order.
                return labels[chrData[49]];
            }
        }

        public string Offense {
            get {
                string[] labels = { "粗末", "微妙", "人並", "名器", "極上" };
                LoadData();
                return labels[chrData[51]];
            }
        }

        public string Defense {
            get {
                string[] labels = { "不感", "鈍感", "人並", "良感", "敏感" };
                LoadData();
                return labels[chrData[50]];
            }
        }

        public string Initiative {
            get {
                string[] labels = { "享楽", "歓楽", "平均", "奉仕", "献身" };
                LoadData();
                return labels[chrData[52]];
            }
        }

        public string Chasity {
            get {
                string[] labels = { "低い", "低め", "普通", "高め", "高い" };
                LoadData();
                return labels[chrData[53]];
            }
        }
        public string Sociability {
            get {
                string[] labels = { "低い", "低め", "普通", "高め", "高い" };
                LoadData();
                return labels[chrData[54]];
            }
        }
        public string Subcon {
            get {
                string[] labels = { "ポジティブ", "照れ屋", "やきもち", "怒りっぽい", "ネガティブ", "マイペース", "エッチ", "真面目", "冷静", "心の闇" };
                var slist = new List<string>();
                LoadData();
                for (int i = 0; i < labels.Length; i++) {
                    // Bytes 55 to 64 hold one flag per label, and any nonzero byte adds that
                    // label; e.g. nonzero bytes 55 and 61 give the first and seventh labels joined
                    // by "/", and no flags gives an empty string.
                    if (chrData[55 + i] != 0) {
                        slist.Add(labels[i]);
                    }
                }
                return String.Join("/", slist.ToArray());
            }
        }

        /// <summary>
        /// Stores the path; the file is read on first access
        /// </summary>
        public ChrData(string path) {
            this.path = path;
            read = false;
        }

        /// <summary>
        /// Direct access to character data
        /// </summary>
        public void SetData(ushort index, byte value) {
            LoadData();
            // index must be below 317, the size of chrData, or IndexOutOfRangeException is thrown.
            chrData[index] = value;
        }

        /// <summary>
        /// Writes modified data to existing file
        /// </summary>
        public bool Save() {
            LoadData();
            // The fixed part is 20 + 1 + 520 + 317 = 858 bytes; each name always takes exactly 260
            // bytes.
            byte[] result = new byte[mainPng.Length
                            + header.Length
                            + 1 // sex
                            + 260 * 2 // name
                            + chrData.Length
                            + subPng.Length
                            + tail.Length
                            ];

            int pos = 0;
            Array.Copy(mainPng, 0, result, pos, mainPng.Length); pos += mainPng.Length;
            Array.Copy(header, 0, result, pos, header.Length); pos += header.Length;
            result[pos++] = sex;

            // CryptString pads or truncates to 260 bytes, so the offsets after the names match
            // what ParseData expects.
            Array.Copy(CryptString(lname, 260), 0, result, pos, 260); pos += 260;
            Array.Copy(CryptString(fname, 260), 0, result, pos, 260); pos += 260;

            Array.Copy(chrData, 0, result, pos, chrData.Length); pos += chrData.Length;
            Array.Copy(subPng, 0, result, pos, subPng.Length); pos += subPng.Length;
            Array.Copy(tail, 0, result, pos, tail.Length); pos += tail.Length;

            // Save old version
            if (File.Exists(path)) {
                for (int i = 0; i < 1000; i++) {
                    // Takes the first free suffix: if path.000 and path.001 exist, the file moves
                    // to path.002.
                    string bakfile = path + "." + i.ToString("d3");
                    if (!File.Exists(bakfile)) {
                        File.Move(path, bakfile);
                        break;
                    }
                }
            }

            try {
                // Only write failures become false; exceptions from LoadData or the backup move
                // propagate.
                File.WriteAllBytes(path, result);
            } catch (Exception) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Load and parse data file, if necessary. Sets flag to prevent subsequent loads.
        /// </summary>
        private void LoadData() {
            if (read) {
                // no-op
                return;
            }

            if (!File.Exists(path)) { // Sanity check
                throw new FileNotFoundException("そんなファイルないよ", path);
            } else {
                ftime = File.GetLastWriteTime(path);
            }
            // Sections must come as image, block, image; each step returns the offset where the
            // next one begins.
            var all = File.ReadAllBytes(path);

            int pos = ExtractPng(all, 0, out mainPng);
            pos = ParseData(all, pos);
            pos = ExtractPng(all, pos, out subPng);
            tail = new byte[all.Length - pos];
            Array.Copy(all, pos, tail, 0, all.Length - pos);
            read = true;
        }

        /// <summary>
        /// Splits raw .chr data into header, sex, names and char data
        /// </summary>
        private int ParseData(byte[] src, int pos) {
            header = new byte[20];
            // No length check: a file shorter than pos + 858 makes Array.Copy or the indexer
            // throw.
            Array.Copy(src, pos, header, 0, 20); pos += 20;

            sex = src[pos++];

            // Returns the raw bytes while lname receives the decoded text.
            lnameRaw = DecryptString(src, pos, 260, out lname); pos += 260;
            fnameRaw = DecryptString(src, pos, 260, out fname); pos += 260;

            chrData = new byte[317];
            Array.Copy(src, pos, chrData, 0, 317); pos += 317;

            return pos;
        }

        private static byte[] CryptString(string str, int len) {
            byte[] ret = new byte[len];
            // Each Shift_JIS byte is bit-inverted, e.g. 0x41 becomes 0xBE. Unused positions get
            // 0xFF, which inverts to 0x00 and marks the end for DecryptString. Text longer than
            // len bytes is cut, possibly mid-character.
            byte[] unenc = Encoding.GetEncoding(932).GetBytes(str);
            for (int i = 0; i < len; i++) {
                if (i < unenc.Length) {
                    ret[i] = (byte)~(unenc[i]);
                } else {
                    ret[i] = 0xff;
                }
            }
            return ret;
        }

        private static byte[] DecryptString(byte[] src, int start, int len, out string result) {
            byte[] unenc = new byte[len];
            byte[] enc = new byte[len];
            bool beforeEnd = true;
            int slen = len;
            for (int i = 0; i < len; i++) {
                enc[i] = src[start + i];
                // Decoding stops at the first 0xFF byte, whose inverse is zero; slen becomes its
                // index, so the text excludes it. With no such byte, all len bytes are decoded.
                // enc still copies all len bytes.
                if (beforeEnd) {
                    unenc[i] = (byte)(~src[start + i]);
                    if (unenc[i] == 0) {
                        slen = i;
                        beforeEnd = false;
                    }
                }
            }

            result = Encoding.GetEncoding(932).GetString(unenc, 0, slen);
            return enc;
        }

        private static int ExtractPng(byte[] src, int start, out byte[] png) {
            var pos = start;
            var h = new byte[8];
            // len - signature
            Array.Copy(src, pos, h, 0, 8);
            // Requires the standard 8-byte PNG signature; Array.Copy above already throws if fewer
            // than 8 bytes remain.
            if (!ArrayEquals(h, new byte[]{0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 8)) {
                throw new ApplicationException("データおかしいよ！");
            }
            pos += 8;

            while (pos < src.Length) {
                if (src.Length - pos < 8) {
                    throw new ApplicationException("データおかしいよ！");
                }
                // Big-endian 32-bit length: bytes 00 00 00 0D give 13. A first byte of 0x80 or
                // more overflows int to a negative value, which the check below rejects.
                var len = src[pos] * 0x1000000 + src[pos + 1] * 0x010000 + src[pos + 2] * 0x0100 + src[pos + 3];
                pos += 4;
                var id = new byte[4];
                // id - chunk type
                Array.Copy(src, pos, id, 0, 4); pos += 4;
                // Ensures the chunk data plus its 4-byte CRC fit inside src before skipping over
                // them.
                if (len < 0 || len > src.Length - pos - 4) {
                    throw new ApplicationException("データおかしいよ！");
                }
                // data - chunk data
                pos += len;
                // crc - error check
                pos += 4;

                // These are the IEND type bytes. The loop exits after stepping past IEND's CRC, so
                // the image includes it. Without IEND, the loop runs to the end of src.
                if (ArrayEquals(id, new byte[] { 0x49, 0x45, 0x4e, 0x44 }, 4)) {
                    // IEND chunk
                    break;
                }
            }

            png = new byte[pos - start];
            Array.Copy(src, start, png, 0, pos - start);

            return pos;
        }

        private static bool ArrayEquals(System.Array x, System.Array y, int len) {
            // If either array is shorter than len, the whole arrays are compared when their
            // lengths match; otherwise the result is false. A 3-element array against an 8-element
            // one with len 8 gives false.
            if (x.Length < len || y.Length < len) {
                // Check partial equality as normal
                if (x.Length != y.Length) {
                    return false;
                } else {
                    len = x.Length;
                }
            }

            // Simple array compare
            for (var i = 0; i < len; i++) {
                // Compares boxed elements with Equals, so equal values of different element types,
                // such as byte and int, do not match.
                if (!x.GetValue(i).Equals(y.GetValue(i))) return false;
            }
            return true;
        }
    }
}
