/*
 * Integration tests that build small synthetic Klein SDF files, run them through
 * MainForm.ConvertFile and check the SEG-Y bytes at fixed offsets. WriteSdf creates the input in a
 * per-test temporary folder. Convert runs the conversion on a form that is then disposed. Field
 * and TextLine decode the output in either byte order. The cases cover a version 3000 and a
 * version 4000 record layout, byte-swapped output, and a file whose channel configuration lacks
 * the LF pair, for which nothing is written.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Xunit;

namespace SDF2SegY.Tests
{
    /// <summary>
    /// Each test writes a small Klein SDF file, converts it through MainForm and reads the
    /// SEG-Y bytes back.
    /// </summary>
    public class ConversionTests : IDisposable
    {
        private const int SamplesPerSide = 4;
        /// <summary>
        /// Each trace is a 240-byte header plus two sides of four 2-byte samples: 240 + 16 = 256
        /// bytes.
        /// </summary>
        private const int TraceSize = 240 + 2 * 2 * SamplesPerSide;
        /// <summary>
        /// A random name under the temp path. xUnit builds a new instance for each test, so every
        /// test gets its own folder, which Dispose removes recursively.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public ConversionTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            Directory.Delete(folder, true);
        }


        [Fact]
        public void Version3FileConvertsEveryPingToOneTrace()
        {
            string sdf = WriteSdf(3000, 0x03, 3);
            string segy = Path.Combine(folder, "v3.sgy");

            Assert.Equal(3, Convert(sdf, segy, false));

            byte[] file = File.ReadAllBytes(segy);
            // A 3600-byte file header followed by three 256-byte traces gives 4368 bytes.
            Assert.Equal(3600 + 3 * TraceSize, file.Length);
            // The text header is read as 80-byte lines. C3 must hold the input path, and C4 the
            // product name, version and machine name.
            Assert.Equal("C1 TORVORIO Atlantic.  Converted by SDF2Segy v1.0", TextLine(file, 0));
            Assert.Equal("C2 Line", TextLine(file, 1));
            Assert.Equal("C3 " + sdf, TextLine(file, 2));
            Assert.Equal("C4 SDF2SegY 1.0 on " + SystemInformation.ComputerName, TextLine(file, 3));
            AssertBinaryHeader(file, false);
            for (int ping = 1; ping <= 3; ++ping)
            {
                AssertTrace(file, ping, false);
            }
            // hundredths of a second, 45, in milliseconds
            Assert.Equal(450, Field(file, 3600 + 166, 2, false));
        }


        [Fact]
        public void Version4FileIsReadThroughItsLongerHeader()
        {
            string sdf = WriteSdf(4000, 0x03, 1);

            KleinSDFfile reader = new KleinSDFfile(sdf);
            // The reader returns the samples in file order, but AssertTrace expects the port side
            // reversed in the SEG-Y trace.
            Assert.Equal(new double[] { 100, 101, 102, 103 }, reader.GetPortLFData());
            Assert.Equal(new double[] { 150, 151, 152, 153 }, reader.GetStbdLFData());
            // The average of 100 to 103 is 406 / 4 = 101.5.
            Assert.Equal(new double[] { 100, 103, 101.5 }, new double[] { reader.minPortLF, reader.maxPortLF, reader.avgPortLF });
            Assert.Equal(new double[] { 150, 153, 151.5 }, new double[] { reader.minStbdLF, reader.maxStbdLF, reader.avgStbdLF });

            string segy = Path.Combine(folder, "v4.sgy");
            Assert.Equal(1, Convert(sdf, segy, false));

            byte[] file = File.ReadAllBytes(segy);
            Assert.Equal(3600 + TraceSize, file.Length);
            AssertTrace(file, 1, false);
            // the fraction of the seconds, 30.25, in milliseconds
            Assert.Equal(250, Field(file, 3600 + 166, 2, false));
        }


        [Fact]
        public void SwappedFileIsBigEndian()
        {
            string sdf = WriteSdf(3000, 0x03, 2);
            string segy = Path.Combine(folder, "swapped.sgy");

            Assert.Equal(2, Convert(sdf, segy, true));

            byte[] file = File.ReadAllBytes(segy);
            // The values are the same as in the unswapped case but are read with their bytes
            // reversed, so every checked field must be big-endian.
            AssertBinaryHeader(file, true);
            AssertTrace(file, 1, true);
            AssertTrace(file, 2, true);
        }


        [Fact]
        public void FileWithoutTheLFPairWritesNothing()
        {
            // Configuration 0x0C gives only the HF pair. ConvertFile then returns 0 before
            // creating the SEG-Y writer, so no output file exists.
            string sdf = WriteSdf(3000, 0x0C, 2);
            string segy = Path.Combine(folder, "hf.sgy");

            Assert.Equal(0, Convert(sdf, segy, true));
            Assert.False(File.Exists(segy));
        }


        private static long Convert(string sdf, string segy, bool swapBytes)
        {
            // ConvertFile updates the form's progress bar, so it needs a real form.
            using (MainForm form = new MainForm())
            {
                return form.ConvertFile(sdf, segy, swapBytes);
            }
        }


        private static void AssertBinaryHeader(byte[] file, bool bigEndian)
        {
            Assert.Equal(40, Field(file, 3216, 2, bigEndian));                  // 1,000,000 / 25,000 Hz
            // The samples per trace count both sides: 2 × 4 = 8.
            Assert.Equal(2 * SamplesPerSide, Field(file, 3220, 2, bigEndian));
            // SEG-Y format code 3 means two-byte integers, matching the 2-byte samples that
            // AssertTrace reads.
            Assert.Equal(3, Field(file, 3224, 2, bigEndian));
        }


        // Checks the trace that ping number 'ping' (its samples start at 100 * ping) became.
        private static void AssertTrace(byte[] file, int ping, bool bigEndian)
        {
            // Trace p starts after the file header and p − 1 earlier traces, so ping 2 starts at
            // 3600 + 256 = 3856.
            int trace = 3600 + (ping - 1) * TraceSize;
            Assert.Equal(ping, Field(file, trace, 4, bigEndian));
            Assert.Equal(125, Field(file, trace + 48, 4, bigEndian));           // depth 12.5 m in tenths
            Assert.Equal(73, Field(file, trace + 60, 4, bigEndian));            // altitude 7.3 m in tenths
            // Coordinates are checked as degrees × 3,600,000, so −63.25 gives −227,700,000. The ±1
            // slack absorbs rounding after the round trip through radians.
            Assert.InRange(Field(file, trace + 72, 4, bigEndian), -227700001, -227699999);   // -63.25 degrees
            Assert.InRange(Field(file, trace + 76, 4, bigEndian), 163799999, 163800001);     // 45.5 degrees
            // The day of year is 31 + 29 (2024 is a leap year) + 5 = 65.
            Assert.Equal(65, Field(file, trace + 158, 2, bigEndian));           // 5 March 2024
            for (int i = 0; i < SamplesPerSide; ++i)
            {
                // Port samples appear reversed: for ping 1 the first four are 103, 102, 101, 100.
                // Starboard follows in order, 150 to 153.
                Assert.Equal(100 * ping + SamplesPerSide - 1 - i, Field(file, trace + 240 + 2 * i, 2, bigEndian));
                Assert.Equal(100 * ping + 50 + i, Field(file, trace + 240 + 2 * (SamplesPerSide + i), 2, bigEndian));
            }
        }


        private static string TextLine(byte[] file, int line)
        {
            // Each text line is 80 ASCII bytes, and trailing NUL padding is trimmed before
            // comparing.
            return System.Text.Encoding.ASCII.GetString(file, 80 * line, 80).TrimEnd('\0');
        }


        private static long Field(byte[] file, int offset, int size, bool bigEndian)
        {
            byte[] bytes = new byte[size];
            Array.Copy(file, offset, bytes, 0, size);
            if (bigEndian)
            {
                // BitConverter reads in machine order, so big-endian fields are reversed first for
                // a little-endian machine.
                Array.Reverse(bytes);
            }
            // Two-byte fields are read as signed 16-bit and any other size as signed 32-bit, so
            // size must be 2 or 4.
            return size == 2 ? BitConverter.ToInt16(bytes, 0) : BitConverter.ToInt32(bytes, 0);
        }


        // Writes pings numbered 1 to 'pings', each with a pair of channels (LF for configuration
        // 0x03, HF for 0x0C): ping p holds 100 * p + k on port and 100 * p + 50 + k on starboard.
        private string WriteSdf(uint pageVersion, uint configuration, int pings)
        {
            // Version 3000 records use a 256-byte header. Any other version, such as 4000 here,
            // uses 512.
            int headerLength = pageVersion == 3000 ? 256 : 512;
            // Each side holds a 2-byte count and four 2-byte samples, so a version 3000 record is
            // 256 + 2 × 10 = 276 bytes.
            int recordLength = headerLength + 2 * (2 + 2 * SamplesPerSide);
            // Every call overwrites the same pings.sdf in the test folder.
            string path = Path.Combine(folder, "pings.sdf");
            using (BinaryWriter writer = new BinaryWriter(File.Create(path)))
            {
                for (uint ping = 1; ping <= pings; ++ping)
                {
                    byte[] record = new byte[recordLength];
                    // The record length comes first and counts the whole record, header and sample
                    // data.
                    Put(record, 0, BitConverter.GetBytes(recordLength));
                    Put(record, 4, BitConverter.GetBytes(pageVersion));
                    Put(record, 8, BitConverter.GetBytes(configuration));
                    // Ping numbers start at 1, which AssertTrace relies on to locate trace p.
                    Put(record, 12, BitConverter.GetBytes(ping));
                    Put(record, 28, BitConverter.GetBytes(50u));                   // range, m
                    Put(record, 36, BitConverter.GetBytes(15000u));                // speed of sound
                    uint[] time = { 2024, 3, 5, 10, 20, 30, 45 };                   // year to hundredths
                    for (int i = 0; i < time.Length; ++i)
                    {
                        Put(record, 68 + 4 * i, BitConverter.GetBytes(time[i]));
                    }
                    Put(record, 120, BitConverter.GetBytes(12.5f));                // depth, m
                    Put(record, 124, BitConverter.GetBytes(7.3f));                 // altitude, m
                    Put(record, 160, BitConverter.GetBytes(45.5 * Math.PI / 180)); // fish latitude, radians
                    Put(record, 168, BitConverter.GetBytes(-63.25 * Math.PI / 180));
                    // For version 4000 the expected milliseconds at trace offset 166 come from
                    // this fraction, 0.25 s. For version 3000 they come from the 45 hundredths.
                    Put(record, 216, BitConverter.GetBytes(30.25f));               // seconds with their fraction
                    Put(record, 224, BitConverter.GetBytes(25000u));               // sampling frequency, Hz
                    int offset = headerLength;
                    for (int side = 0; side < 2; ++side)
                    {
                        Put(record, offset, BitConverter.GetBytes((ushort)SamplesPerSide));
                        for (int k = 0; k < SamplesPerSide; ++k)
                        {
                            // Side 0 is port and side 1 starboard, so ping 2 holds 200 to 203 on
                            // port and 250 to 253 on starboard.
                            Put(record, offset + 2 + 2 * k, BitConverter.GetBytes((ushort)(100 * ping + 50 * side + k)));
                        }
                        offset += 2 + 2 * SamplesPerSide;
                    }
                    // Four 0xFF bytes precede each record in the file.
                    writer.Write(0xFFFFFFFF);
                    writer.Write(record);
                }
            }
            return path;
        }


        private static void Put(byte[] record, int offset, byte[] value)
        {
            value.CopyTo(record, offset);
        }
    }
}
