/*
 * Checks ChrData against a known card image: reading names, sex, images and the data block, the
 * stored name bytes, the trait labels, saving with numbered backups, saving under another path,
 * and errors on missing or damaged files. xUnit builds a new instance for each test, so the
 * constructor gives every test its own random temporary folder holding a fresh copy of the sample.
 * Dispose removes that folder together with any backups written into it.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace JGChrData.Tests {
    /// <summary>
    /// Each test works on a copy of example/sample.png in a temporary folder
    /// </summary>
    public class ChrDataTests : IDisposable {
        readonly string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string path;
        /// <summary>
        /// Read from the test output folder, so sample.png must be copied beside the test assembly.
        /// </summary>
        readonly byte[] sample = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "sample.png"));

        public ChrDataTests() {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            Directory.CreateDirectory(dir);
            path = Path.Combine(dir, "card.png");
            File.WriteAllBytes(path, sample);
        }

        public void Dispose() {
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Expected data block of the sample; the save test copies it and changes only index 0.
        /// </summary>
        static byte[] SampleData() {
            var data = new byte[317];
            data[0] = 25; data[3] = 2; data[8] = 5; data[49] = 2; data[50] = 4; data[51] = 3;
            data[52] = 1; data[53] = 4; data[54] = 1; data[55] = 1; data[61] = 1;
            return data;
        }

        [Fact]
        public void ReadsSampleCard() {
            var chr = new ChrData(path);
            Assert.Equal(1, chr.Sex);
            Assert.Equal(File.GetLastWriteTime(path), new ChrData(path).FTime);
            Assert.Equal("山田", chr.LName);
            Assert.Equal("花子", chr.FName);
            Assert.Equal("山田花子", chr.FullName);
            // MainPng is a prefix of the file, and SubPng ends 4 bytes before the file's end: with
            // a file of L bytes and a SubPng of n bytes, it spans L-4-n up to L-4. Its first 8
            // bytes equal the file's, which is the PNG signature.
            Assert.Equal(sample.Take(chr.MainPng.Length), chr.MainPng);
            Assert.Equal(sample.Skip(sample.Length - 4 - chr.SubPng.Length).Take(chr.SubPng.Length), chr.SubPng);
            Assert.Equal(sample.Take(8), chr.SubPng.Take(8));
            Assert.Equal(SampleData(), chr.Data);
        }

        [Fact]
        public void RawNamesHoldStoredBytes() {
            var chr = new ChrData(path);
            // Names start 21 bytes past MainPng and take 260 raw bytes each, last name then first:
            // a 1000-byte MainPng puts lnameRaw at 1021 to 1280 and fnameRaw at 1281 to 1540.
            var start = chr.MainPng.Length + 20 + 1;
            Assert.Equal(sample.Skip(start).Take(260), chr.lnameRaw);
            Assert.Equal(sample.Skip(start + 260).Take(260), chr.fnameRaw);
        }

        [Fact]
        public void ShowsTraitsAsLabels() {
            var chr = new ChrData(path);
            Assert.Equal("冷", chr.Persona);
            Assert.Equal("巨乳", chr.Bust);
            Assert.Equal("処女", chr.Virgin);
            Assert.Equal("テニス部", chr.Club);
            Assert.Equal("両性愛", chr.Target);
            Assert.Equal("名器", chr.Offense);
            Assert.Equal("敏感", chr.Defense);
            Assert.Equal("歓楽", chr.Initiative);
            Assert.Equal("高い", chr.Chasity);
            Assert.Equal("低め", chr.Sociability);
            Assert.Equal("ポジティブ/エッチ", chr.Subcon);
            // Virgin depends on both data index 7 and Sex, so each variation starts from a freshly
            // read card.
            chr = new ChrData(path);
            chr.SetData(7, 1);
            Assert.Equal("非処女", chr.Virgin);
            chr.Sex = 0;
            Assert.Equal("非童貞", chr.Virgin);
            chr = new ChrData(path);
            chr.Sex = 0;
            Assert.Equal("童貞", chr.Virgin);
        }

        [Fact]
        public void SaveKeepsNumberedBackups() {
            var chr = new ChrData(path);
            chr.LName = "佐藤";
            chr.FName = "太郎";
            chr.Sex = 0;
            chr.SetData(0, 3);
            Assert.True(chr.Save());
            // The first save copies the untouched original to .000 before overwriting.
            Assert.Equal(sample, File.ReadAllBytes(path + ".000"));

            var saved = new ChrData(path);
            Assert.Equal("佐藤", saved.LName);
            Assert.Equal("太郎", saved.FName);
            Assert.Equal(0, saved.Sex);
            var data = SampleData();
            data[0] = 3;
            Assert.Equal(data, saved.Data);
            Assert.Equal(chr.MainPng, saved.MainPng);
            Assert.Equal(chr.SubPng, saved.SubPng);

            var first = File.ReadAllBytes(path);
            // Saving an unchanged card rewrites identical bytes and backs the previous file up
            // under the next number, .001.
            Assert.True(new ChrData(path).Save());
            Assert.Equal(first, File.ReadAllBytes(path));
            Assert.Equal(first, File.ReadAllBytes(path + ".001"));

            chr = new ChrData(path);
            chr.FName = "花子";
            Assert.Equal("佐藤花子", chr.FullName);
        }

        [Fact]
        public void SaveToNewPathWritesSameBytesWithoutBackup() {
            var chr = new ChrData(path);
            Assert.Equal("山田", chr.LName);
            chr.Path = Path.Combine(dir, "copy.png");
            Assert.True(chr.Save());
            Assert.Equal(sample, File.ReadAllBytes(chr.Path));
            Assert.False(File.Exists(chr.Path + ".000"));
            Assert.False(File.Exists(path + ".000"));
        }

        [Fact]
        public void RefusesMissingOrDamagedFile() {
            // Constructing does not touch the file; the error appears at the first property read.
            var missing = new ChrData(Path.Combine(dir, "none.png"));
            Assert.Equal("そんなファイルないよ", Assert.Throws<FileNotFoundException>(() => missing.LName).Message);

            File.WriteAllBytes(path, new byte[16]);
            Assert.Equal("データおかしいよ！", Assert.Throws<ApplicationException>(() => new ChrData(path).LName).Message);

            // cut inside the IHDR chunk's data, then inside the next chunk's length and type
            foreach (var cut in new[] { 20, 40 }) {
                File.WriteAllBytes(path, sample.Take(cut).ToArray());
                Assert.Throws<ApplicationException>(() => new ChrData(path).LName);
            }
        }
    }
}
