/*
 * Writes a SEG-Y file. The constructor creates the output file and a trace buffer sized to the
 * total samples per trace. PopulateFileHeader and PopulateTraceHeader fill two explicit-layout
 * structs that mirror the header bytes on disk, and the two Add methods place port and starboard
 * samples into the halves of one shared trace buffer. The Write methods marshal a struct or the
 * buffer to bytes and append them to the stream, so the file layout is exactly the order in which
 * the caller invokes them: normally the file header once, then a trace header and trace data for
 * each ping. Values are stored in host byte order unless bSwapBytes is set, in which case each
 * field or sample is byte-reversed as it is stored.
 */
using System;
using System.Runtime.InteropServices;

namespace SDF2SegY
{
    /// <summary>
    /// Holds one open stream plus one reusable copy of each header and of the trace buffer, so each
    /// trace is built by overwriting what the previous trace left behind.
    /// </summary>
    class SegYFileWriter
    {
        private string segyFileName;
        private System.IO.FileStream segyFileStream;
        private fileHeader thisFileHeader;
        private traceHeader thisTraceHeader;
        /// <summary>
        /// Sample count for a whole trace, port and starboard together; it sets the split point
        /// between the halves, the header sample counts and the bytes written per trace.
        /// </summary>
        private long numberOfSamplesTotal;
        private uint sampFrequency;
        /// <summary>
        /// Host-order interval in microseconds; PopulateFileHeader sets it and PopulateTraceHeader
        /// copies it, so a trace header filled before the file header gets 0.
        /// </summary>
        private short sampleInterval;
        /// <summary>
        /// One trace's samples, already in output byte order, because the Add methods swap each
        /// sample as they store it.
        /// </summary>
        private ushort[] traceBuffer;


        public SegYFileWriter(string fName, long numSamples, uint sampFreq)
        {
            // FileMode.Create makes a new file or truncates an existing one, and the stream stays
            // open until CloseFile.
            segyFileStream = new System.IO.FileStream(fName, System.IO.FileMode.Create, System.IO.FileAccess.Write);
            this.segyFileName = fName;
            this.numberOfSamplesTotal = numSamples;
            this.sampFrequency = sampFreq;
            // The buffer holds numSamples ushorts, which is what WriteTraceData later copies out
            // as numSamples * 2 bytes.
            this.CreateTraceBuffer(numSamples);
            // A new struct is all zeros, so text and binary fields that are never written reach
            // the file as zero bytes.
            this.thisFileHeader = new fileHeader();
            this.thisTraceHeader = new traceHeader();
        }


        public void CloseFile()
        {
            // Flush pushes buffered bytes to the file before Close releases it.
            segyFileStream.Flush();
            segyFileStream.Close();
        }


        /// <summary>
        /// Explicit offsets make the marshalled bytes match the file layout. There are 3200 bytes
        /// of text lines at 80 bytes each, then binary fields from 3200, and the Reserved block
        /// ends at 3506 + 47 * 2 = 3600 bytes.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct fileHeader
        {
            [FieldOffset(0)]
            public unsafe fixed byte digVersion[80];

            [FieldOffset(80)]
            public unsafe fixed byte computerName[80];

            [FieldOffset(160)]
            public unsafe fixed byte channel0[80];

            [FieldOffset(240)]
            public unsafe fixed byte channel1[80];

            [FieldOffset(320)]
            public unsafe fixed byte channel2[80];

            [FieldOffset(400)]
            public unsafe fixed byte channel3[80];

            [FieldOffset(480)]
            public unsafe fixed byte channel4[80];

            [FieldOffset(560)]
            public unsafe fixed byte channel5[80];

            /// <summary>
            /// Pads the text area from byte 640 to byte 3200, covering the text lines that are
            /// never filled.
            /// </summary>
            [FieldOffset(640)]
            private unsafe fixed byte Text[3200 - 640];

            [FieldOffset(3200)]
            public Int32 JobId;

            [FieldOffset(3204)]
            public Int32 LineNumber;

            [FieldOffset(3208)]
            public Int32 FileNumber;

            /// <summary>
            /// Two shorts of padding cover bytes 3212 to 3215, so SampleInterval lands at 3216.
            /// </summary>
            [FieldOffset(3212)]
            private unsafe fixed Int16 dummy[2];

            [FieldOffset(3216)]
            public UInt16 SampleInterval;       // microseconds (binto)

            [FieldOffset(3218)]
            public UInt16 FieldSampleInt;       // microseconds (binfo)

            [FieldOffset(3220)]
            public UInt16 Samples;              // ns on trace (ntrpr)

            [FieldOffset(3222)]
            public UInt16 FieldSamples;         // ns per fld trace (nasrp)

            [FieldOffset(3224)]
            public UInt16 Format;       // Data sample format code (format)

            [FieldOffset(3226)]
            public Int16 dummy2;

            [FieldOffset(3228)]
            public Int16 TraceSortCode;     // trace sorting code

            /// <summary>
            /// Twelve shorts cover bytes 3230 to 3253, so MeasurementUnits lands at 3254.
            /// </summary>
            [FieldOffset(3230)]
            private unsafe fixed Int16 dummy3[12];

            [FieldOffset(3254)]
            public Int16 MeasurementUnits;     // 2 = Meters, 1 = ?

            [FieldOffset(3256)]
            public Int16 SignalPolarity;       // 2 = Seg Y standard (USGS Austin Tx 9/91) 1 = Seg D or Seg A format

            /// <summary>
            /// 121 shorts cover bytes 3258 to 3499, so SegyVersion lands at 3500.
            /// </summary>
            [FieldOffset(3258)]
            private unsafe fixed Int16 dummy4[121];

            [FieldOffset(3500)]
            public Int16 SegyVersion;      // Segy version number, 256=top bit and low bit clear *****DANGER********

            [FieldOffset(3502)]
            public Int16 FixedLength;      // bit set in bit 0 if all traces in the file are the same length *****DANGER********

            [FieldOffset(3504)]
            public Int16 ExtendedHeaderCount;  // could be used to indicate 3200+(80*N) bytes read

            [FieldOffset(3506)]
            private unsafe fixed Int16 Reserved[47];
        }


        /// <summary>
        /// Laid out to match the trace header bytes; the last field, Reserved, ends at 200 + 10 * 2
        /// = 220 bytes, and the private fields are never assigned, so they stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Explicit, Pack = 1)]
        public struct traceHeader
        {
            [FieldOffset(0)]
            public Int32 LineTraceNumber;          // 1 - ln

            [FieldOffset(4)]
            public Int32 FileTraceNumber;          // 2 - ft

            [FieldOffset(8)]
            public Int32 ShotNumber;               // 3 - snum

            [FieldOffset(12)]
            public Int32 FieldTraceNumber;         // 4 - fldt

            [FieldOffset(16)]
            public Int32 ep;                       // 5 - ens

            [FieldOffset(20)]
            public Int32 CdpNumber;                // 6 - cdpn

            [FieldOffset(24)]
            public Int32 Channel;                  // 7 - ch

            [FieldOffset(28)]
            public Int16 TraceId;                  // 8 - Trace Identification Code --should be 1 to 4, with 25 being specific SDF

            [FieldOffset(30)]
            private Int16 nva;                     // 9 - Number of vertically summed traces

            [FieldOffset(32)]
            private Int16 nhs;                     // 10 - Number of Horizontally Stacked Traces

            [FieldOffset(34)]
            private Int16 datause;                 // 11 - Data use

            [FieldOffset(36)]
            public Int32 Offset;                   // 12 - Distance from Source Point to Receiver Group.

            [FieldOffset(40)]
            public Int32 RcvrDepth;                // 13 - Receiver group elevation meters

            [FieldOffset(44)]
            private Int32 surfaceelev;             // 14 - surf. elev.

            [FieldOffset(48)]
            public Int32 SourceDepth;              // 15 - source depth

            [FieldOffset(52)]
            private Int32 gdel;                    // 16 - gdel

            [FieldOffset(56)]
            private Int32 sdel;                    // 17 - sdel

            [FieldOffset(60)]
            public Int32 SourceWaterDepth;         // 18 - present waterdepth Source meters (was swdep)

            [FieldOffset(64)]
            public UInt32 RcvrWaterDepth;          // 19 - used to be vfpdpth; Receiver water depth

            [FieldOffset(68)]
            public Int16 DepthScale;              // 20 - scalel x10^val was scale

            [FieldOffset(70)]
            public Int16 NavScale;                // 21 - scalel x10^val was scalco

            [FieldOffset(72)]
            public Int32 SourceX;                 // 22 (source x - in decimal seconds * 1000)

            [FieldOffset(76)]
            public Int32 SourceY;                 // 23 (source y - in decimal seconds * 1000)

            [FieldOffset(80)]
            public Int32 RcvrX;                   // 24 (Group x - in decimal seconds * 1000)

            [FieldOffset(84)]
            public Int32 RcvrY;                   // 25 (Group y - in decimal seconds * 1000)

            [FieldOffset(88)]
            public Int16 Coordinates;              // 26 - Coordinate units - 1=length,2? 3?4?, also 4=decimal deg math...may be why scaled by 3600

            [FieldOffset(90)]
            public Int16 WaterVelocity;              // 27 - weathvelred was svel

            [FieldOffset(92)]
            private Int16 swv;                     // 28 - swevelbase

            [FieldOffset(94)]
            private Int16 sut;                     // 29 - sut

            [FieldOffset(96)]
            private Int16 gut;                     // 30 - gut

            [FieldOffset(98)]
            public Int16 sstat;                    // 31 - sstat

            [FieldOffset(100)]
            private Int16 gstat;                   // 32 - gstat

            [FieldOffset(102)]
            public Int16 tstat;                    // 33 - trim static

            [FieldOffset(104)]
            private Int16 Layback;                 // 34 - layback flag..was lagta

            [FieldOffset(106)]
            private Int16 lagb;                    // 35 - lagb

            [FieldOffset(108)]
            public Int16 Delay;                    // 36 - delay recording time

            [FieldOffset(110)]
            private Int16 mutes;                   // 37 - mute time start

            [FieldOffset(112)]
            private Int16 mutee;                   // 38 - mute time end.

            [FieldOffset(114)]
            public UInt16 Samples;                  // 39 - ns

            [FieldOffset(116)]
            public Int16 SampleInterval;            // 40 - dt microseconds

            [FieldOffset(118)]
            public Int16 GainType;                  // 41 - gain type

            [FieldOffset(120)]
            public Int16 GainConstant;              // 42 - gain min

            [FieldOffset(122)]
            public Int16 InitGain;                  // 43 - igc gain

            [FieldOffset(124)]
            private Int16 corelate;                // 44 - correlated flag was ic

            [FieldOffset(126)]
            private Int16 sweepstart;              // 45 - sweep freq at start .. may be swfs.

            [FieldOffset(128)]
            private Int16 sweepend;                // 46 - swfe

            [FieldOffset(130)]
            private Int16 sweeptime;               // 47 - swlng

            [FieldOffset(132)]
            private Int16 sweeptype;               // 48 - swycutyp

            [FieldOffset(134)]
            private Int16 sweeptaperstart;         // 49 - swtrs

            [FieldOffset(136)]
            private Int16 sweeptaperend;           // 50 - swtre

            [FieldOffset(138)]
            private Int16 tapertype;               // 51 - swttyp

            [FieldOffset(140)]
            private Int16 aliasfilterfreq;         // 52 - aliasfreq

            [FieldOffset(142)]
            private Int16 aliasfilterslope;        // 53 - aliasslope

            [FieldOffset(144)]
            private Int16 notchfreq;               // 54 - notchfreq

            [FieldOffset(146)]
            private Int16 nothchslope;             // 55 - notchslope

            [FieldOffset(148)]
            private Int16 lowcutfreq;              // 56 - low cut freq

            [FieldOffset(150)]
            private Int16 lowcutslope;             // 57 - low cut slope

            [FieldOffset(152)]
            private Int16 highcutfreq;             // 58 - high cut freq

            [FieldOffset(154)]
            private Int16 highcutslope;            // 59 - high cut slope

            [FieldOffset(156)]
            public Int16 Year;                     // 60 - year

            [FieldOffset(158)]
            public Int16 Day;                      // 61 - day

            [FieldOffset(160)]
            public Int16 Hour;                     // 62 - hour

            [FieldOffset(162)]
            public Int16 Minute;                   // 63 - minute

            [FieldOffset(164)]
            public Int16 Second;                   // 64 - secons

            [FieldOffset(166)]
            public Int16 MilliSecond;              // 65 - microsec - this was supposed to be millisec- double check

            [FieldOffset(168)]
            private Int16 traceweight;             // 66 - trwit

            [FieldOffset(170)]
            private Int16 groupswitchnumber;       // 67 - grgswtch

            [FieldOffset(172)]
            private Int16 grouptracenumber;        // 68 - grgtn

            [FieldOffset(174)]
            private Int16 grouplasttracenumber;    // 69 - grgltn

            [FieldOffset(176)]
            public Int16 HuntecFireDelay;          // 70 - hunfirdly

            [FieldOffset(178)]
            private Int16 taper;                    // 71 - taper

            [FieldOffset(180)]
            private Int16 TriggerInterval;          // 72 - trginterval

            [FieldOffset(182)]
            public Int16 Res0;                      // 73 - Ressurface Temperature

            [FieldOffset(184)]
            public Int16 Res1;                      // 74 - Res Pressure

            [FieldOffset(186)]
            public Int16 Res2;                      // 75 - Res Time DiffGPS and RCU

            [FieldOffset(188)]
            private Int16 Res3;                     // 76 - Res PPS time diff

            [FieldOffset(190)]
            public Int16 Log;                       // 77 - Log

            [FieldOffset(192)]
            public Int16 Sog;                       // 78 - Sog

            [FieldOffset(194)]
            public Int16 Gyro;                      // 79 - Gyro

            [FieldOffset(196)]
            public Int16 Cog;                       // 80 - Cog

            [FieldOffset(198)]
            public Int16 HuntecPowerLevel;          // 81 - Huntec Power Level

            /// <summary>
            /// Ten shorts end the struct at byte 220; WriteTraceHeader writes a 240-byte block, and
            /// the last 20 bytes come from the zeroed array, not from this struct.
            /// </summary>
            [FieldOffset(200)]
            private unsafe fixed Int16 Reserved[10];
        }


        /// <summary>
        /// Fills the text lines and binary fields of the reusable file header and records the
        /// sample interval; it must run before PopulateTraceHeader and WriteFileHeader.
        /// </summary>
        public void PopulateFileHeader(bool bSwapBytes, string sdfFileName, string appName, string appVersion)
        {
            //digitizer version... 80 chars
            string digVersion = "C1 TORVORIO Atlantic.  Converted by SDF2Segy v1.0";
            unsafe
            {
                // A fixed buffer can only be reached through a pointer while it is pinned with
                // fixed, which is why each text line is copied inside an unsafe block.
                fixed (byte* digVersionString = thisFileHeader.digVersion)
                {
                    // Each char is cast to byte, which keeps only the low 8 bits of its UTF-16
                    // code, so the text comes out as single-byte characters.
                    for (int i = 0; i < digVersion.Length; ++i) { digVersionString[i] = (byte)digVersion[i]; }
                }
            }



            //left channel
            string leftChannel = "C2 Line";
            unsafe
            {
                // The second text line is written into the field named computerName.
                fixed (byte* leftString = thisFileHeader.computerName)
                {
                    for (int i = 0; i < leftChannel.Length; ++i) { leftString[i] = (byte)leftChannel[i]; }
                }
            }

            //Right channel
            string rightChannel = string.Format("C3 {0}", sdfFileName);
            unsafe
            {
                fixed (byte* rightString = thisFileHeader.channel0)
                {
                    // Math.Min caps the copy at the 80-byte field, so a long SDF file name is cut
                    // off rather than written into the next line.
                    for (int i = 0; i < Math.Min(rightChannel.Length, 80); ++i) { rightString[i] = (byte)rightChannel[i]; }
                }
            }


            //File stuff
            string fileStuff = string.Format("C4 {0} {1} on {2}", appName, appVersion, System.Windows.Forms.SystemInformation.ComputerName);
            // The fourth line holds the application name, version and machine name, taken from
            // Windows Forms SystemInformation.
            unsafe
            {
                fixed (byte* fileStuffString = thisFileHeader.channel1)
                {
                    for (int i = 0; i < fileStuff.Length; ++i) { fileStuffString[i] = (byte)fileStuff[i]; }
                }
            }

            //now the binary part stuff
            //microseconds
            double sampRate = 1000000 / (double)this.sampFrequency;
            // The cast truncates toward zero: 20000 Hz gives exactly 50 µs, but 44100 Hz gives
            // 22.675... and stores 22.
            this.sampleInterval = (short)sampRate;

            // Both branches set the same fields; the swap branch reverses each value's bytes so
            // that on a little-endian host the file receives big-endian values, the byte order
            // SEG-Y uses.
            if (!bSwapBytes)
            {
                this.thisFileHeader.SampleInterval = (ushort)sampRate;     // Interval in micro-seconds
                this.thisFileHeader.FieldSampleInt = (ushort)sampRate;     // Interval in micro-seconds
                // The ushort cast keeps only the low 16 bits, so a total of 70000 samples would be
                // stored as 4464.
                this.thisFileHeader.Samples = (ushort)this.numberOfSamplesTotal;
                // SEG-Y format code 3 declares 2-byte integer samples, matching the two bytes per
                // sample that WriteTraceData writes.
                this.thisFileHeader.Format = 3;
                this.thisFileHeader.MeasurementUnits = 1;
                this.thisFileHeader.SignalPolarity = 2;
                // 0x0100 puts 1 in the high byte and 0 in the low byte, which SEG-Y reads as
                // revision 1.0.
                this.thisFileHeader.SegyVersion = 0x0100;           // Segy version number
                this.thisFileHeader.FixedLength = 1;                // bit set in bit 0 if all traces in the file are the same length
                this.thisFileHeader.ExtendedHeaderCount = 0;        // could be used to indicate 3200+(80*N) bytes read
            }
            else
            {
                this.thisFileHeader.SampleInterval = SwapUnsignedShort((ushort)sampRate);     // Interval in micro-seconds
                this.thisFileHeader.FieldSampleInt = SwapUnsignedShort((ushort)sampRate);     // Interval in micro-seconds
                this.thisFileHeader.Samples = SwapUnsignedShort((ushort)this.numberOfSamplesTotal);
                // Swapped, 3 becomes 0x0300, which is 768 in host order; written out, the bytes
                // read as 3 big-endian.
                this.thisFileHeader.Format = SwapUnsignedShort(3);
                this.thisFileHeader.MeasurementUnits = SwapSignedShort(1);
                this.thisFileHeader.SignalPolarity = SwapSignedShort(2);
                this.thisFileHeader.SegyVersion = SwapSignedShort(0x0100);           // Segy version number
                this.thisFileHeader.FixedLength = SwapSignedShort(1);                // bit set in bit 0 if all traces in the file are the same length
                this.thisFileHeader.ExtendedHeaderCount = SwapSignedShort(0);        // could be used to indicate 3200+(80*N) bytes read
            }
        }


        /// <summary>
        /// Overwrites the reusable trace header's fields for one ping; fields it does not set keep
        /// their earlier values, which for the private fields stays zero.
        /// </summary>
        public void PopulateTraceHeader(bool bSwapBytes, long pingNumber, long channel, long range, long altitude, long depth, double lat, double lon, 
            DateTime pingTime, Int16 heading, Int16 pitch, Int16 roll, Int16 soundVel)
        {

            if (!bSwapBytes)
            {
                // The long ping number is cast to int, keeping only its low 32 bits, and the same
                // value goes into all six numbering fields.
                this.thisTraceHeader.LineTraceNumber = (int)pingNumber;
                this.thisTraceHeader.FileTraceNumber = (int)pingNumber;
                this.thisTraceHeader.ShotNumber = (int)pingNumber;
                this.thisTraceHeader.FieldTraceNumber = (int)pingNumber;
                this.thisTraceHeader.ep = (int)pingNumber;
                this.thisTraceHeader.CdpNumber = (int)pingNumber;

                this.thisTraceHeader.Channel = (int)channel;         
                this.thisTraceHeader.TraceId = 25;                         // 25 = custom...which happens to be SDF

                // Range, depth and altitude go into the receiver-depth, source-depth and
                // source-water-depth fields.
                this.thisTraceHeader.RcvrDepth = (int)range;
                this.thisTraceHeader.SourceDepth = (int)depth;
                this.thisTraceHeader.SourceWaterDepth = (int)altitude;

                // A negative SEG-Y scalar is a divisor, so a reader divides these depth values by
                // 10: a stored 1234 reads as 123.4.
                this.thisTraceHeader.DepthScale = -10;
                // A reader divides the coordinates by 1000, undoing the * 1000 applied below.
                this.thisTraceHeader.NavScale = -1000;

                // Degrees become thousandths of an arc-second: -70.5° × 3600 × 1000 =
                // -253,800,000, and even 180° gives 648,000,000, well within Int32 range.
                this.thisTraceHeader.SourceX = (int)(lon * 3600 * 1000);
                this.thisTraceHeader.SourceY = (int)(lat * 3600 * 1000);

                // Source and receiver receive the same position.
                this.thisTraceHeader.RcvrX = (int)(lon * 3600 * 1000);
                this.thisTraceHeader.RcvrY = (int)(lat * 3600 * 1000);

                // Coordinate unit code 2 is arc-seconds in SEG-Y, consistent with the * 3600
                // scaling above.
                this.thisTraceHeader.Coordinates = 2;
                this.thisTraceHeader.Delay = 0;

                this.thisTraceHeader.Samples = (ushort)this.numberOfSamplesTotal;
                // Copies the interval PopulateFileHeader computed, still unswapped at this point.
                this.thisTraceHeader.SampleInterval = this.sampleInterval;
                this.thisTraceHeader.GainType = 1;
                this.thisTraceHeader.GainConstant = 1;
                this.thisTraceHeader.InitGain = 1;

                this.thisTraceHeader.Year = (Int16)pingTime.Year;
                // DayOfYear runs from 1 to 366, which is the day numbering this field uses.
                this.thisTraceHeader.Day = (Int16)pingTime.DayOfYear;
                this.thisTraceHeader.Hour = (Int16)pingTime.Hour;
                this.thisTraceHeader.Minute = (Int16)pingTime.Minute;
                this.thisTraceHeader.Second = (Int16)pingTime.Second;
                // The field named MilliSecond receives DateTime.Millisecond, a value from 0 to
                // 999.
                this.thisTraceHeader.MilliSecond = (Int16)pingTime.Millisecond;

                // Heading, pitch and roll are stored in the Res0 to Res2 slots.
                this.thisTraceHeader.Res0 = heading;
                this.thisTraceHeader.Res1 = pitch;
                this.thisTraceHeader.Res2 = roll;

                this.thisTraceHeader.WaterVelocity = soundVel;
            }
            else
            {
                this.thisTraceHeader.LineTraceNumber = SwapSignedInt((int)pingNumber);
                this.thisTraceHeader.FileTraceNumber = SwapSignedInt((int)pingNumber);
                this.thisTraceHeader.ShotNumber = SwapSignedInt((int)pingNumber);
                this.thisTraceHeader.FieldTraceNumber = SwapSignedInt((int)pingNumber);
                this.thisTraceHeader.ep = SwapSignedInt((int)pingNumber);
                this.thisTraceHeader.CdpNumber = SwapSignedInt((int)pingNumber);

                this.thisTraceHeader.Channel = SwapSignedInt((int)channel);
                this.thisTraceHeader.TraceId = SwapSignedShort(25);                         // 25 = custom...which happens to be SDF

                this.thisTraceHeader.RcvrDepth = SwapSignedInt((int)range);
                this.thisTraceHeader.SourceDepth = SwapSignedInt((int)depth);
                this.thisTraceHeader.SourceWaterDepth = SwapSignedInt((int)altitude);

                this.thisTraceHeader.DepthScale = SwapSignedShort(-10);
                this.thisTraceHeader.NavScale = SwapSignedShort(-1000);

                this.thisTraceHeader.SourceX = SwapSignedInt((int)(lon * 3600 * 1000));
                this.thisTraceHeader.SourceY = SwapSignedInt((int)(lat * 3600 * 1000));

                this.thisTraceHeader.RcvrX = SwapSignedInt((int)(lon * 3600 * 1000));
                this.thisTraceHeader.RcvrY = SwapSignedInt((int)(lat * 3600 * 1000));

                this.thisTraceHeader.Coordinates = SwapSignedShort(2);
                this.thisTraceHeader.Delay = SwapSignedShort(0);

                this.thisTraceHeader.Samples = SwapUnsignedShort((ushort)this.numberOfSamplesTotal);
                // sampleInterval is stored in host order, so it is swapped here like every other
                // field.
                this.thisTraceHeader.SampleInterval = SwapSignedShort(this.sampleInterval);
                this.thisTraceHeader.GainType = SwapSignedShort(1);
                this.thisTraceHeader.GainConstant = SwapSignedShort(1);
                this.thisTraceHeader.InitGain = SwapSignedShort(1);

                this.thisTraceHeader.Year = SwapSignedShort((short)pingTime.Year);
                this.thisTraceHeader.Day = SwapSignedShort((short)pingTime.DayOfYear);
                this.thisTraceHeader.Hour = SwapSignedShort((short)pingTime.Hour);
                this.thisTraceHeader.Minute = SwapSignedShort((short)pingTime.Minute);
                this.thisTraceHeader.Second = SwapSignedShort((short)pingTime.Second);
                this.thisTraceHeader.MilliSecond = SwapSignedShort((short)pingTime.Millisecond);

                this.thisTraceHeader.Res0 = SwapSignedShort(heading);
                this.thisTraceHeader.Res1 = SwapSignedShort(pitch);
                this.thisTraceHeader.Res2 = SwapSignedShort(roll);

                this.thisTraceHeader.WaterVelocity = SwapSignedShort(soundVel);
            }

        }


        /// <summary>
        /// Replaces the trace buffer without changing numberOfSamplesTotal. WriteTraceData still
        /// copies numberOfSamplesTotal * 2 bytes, so a smaller size makes its BlockCopy throw
        /// ArgumentException.
        /// </summary>
        public void CreateTraceBuffer(long size)
        {
            traceBuffer = new ushort[size];
        }


        /// <summary>
        /// Fills the first half of the buffer in reverse. With a total of 8, half is 4, samples[0]
        /// lands at index 3 and samples[3] at index 0; samples must hold at least half entries or
        /// indexing throws.
        /// </summary>
        public void AddPortChannelDataToTraceBuffer(bool bSwapBytes, ushort[] samples)
        {
            //Port is the front half of the buffer, reversed
            int half = (int)(this.numberOfSamplesTotal / 2);
            for (int i = 0; (i < half); ++i)
            {
                if (!bSwapBytes) 
                {
                    this.traceBuffer[half - 1 - i] = samples[i];
                }
                else
                {
                    this.traceBuffer[half - 1 - i] = SwapUnsignedShort(samples[i]);
                }
            }
        }


        /// <summary>
        /// Fills the second half in order. With a total of 8, samples[0] to samples[3] land at
        /// indices 4 to 7; samples needs at least half entries.
        /// </summary>
        public void AddStbdChannelDataToTraceBuffer(bool bSwapBytes, ushort[] samples)
        {
            //Stbd is the back half of the buffer
            int half = (int)(this.numberOfSamplesTotal / 2);
            for (int i = 0; (i < half); ++i)
            {
                if (!bSwapBytes)
                {
                    this.traceBuffer[half + i] = samples[i];
                }
                else
                {
                    this.traceBuffer[half + i] = SwapUnsignedShort(samples[i]);
                }
            }
        }


        /// <summary>
        /// Marshals the file header into a byte array, appends it to the stream and returns the
        /// byte count (3600) so the caller can track file offsets.
        /// </summary>
        public long WriteFileHeader()
        {
            //write the file heade- SEGY SECTION 1
            Byte[] fileHeaderBytes = new Byte[GetFileHeaderSize()];
            // Pinning stops the garbage collector from moving the array while StructureToPtr
            // writes through its raw address.
            GCHandle headerPin = GCHandle.Alloc(fileHeaderBytes, GCHandleType.Pinned);
            // The struct is copied byte for byte in its explicit layout, so any swapping has
            // already been done by PopulateFileHeader.
            Marshal.StructureToPtr(this.thisFileHeader, headerPin.AddrOfPinnedObject(), true);
            segyFileStream.Write(fileHeaderBytes, 0, fileHeaderBytes.Length);
            headerPin.Free();

            return GetFileHeaderSize();
        }


        /// <summary>
        /// Writes a 240-byte trace header block: the marshalled struct fills the first 220 bytes
        /// and the rest stay zero from array allocation. It returns 240.
        /// </summary>
        public long WriteTraceHeader()
        {
            Byte[] traceHeaderBytes = new Byte[sizeof(UInt16) * 120];
            GCHandle headerPin = GCHandle.Alloc(traceHeaderBytes, GCHandleType.Pinned);
            Marshal.StructureToPtr(thisTraceHeader, headerPin.AddrOfPinnedObject(), true);
            segyFileStream.Write(traceHeaderBytes, 0, traceHeaderBytes.Length);
            headerPin.Free();

            return traceHeaderBytes.Length;
        }


        /// <summary>
        /// Appends the whole trace buffer as raw bytes and returns the count: 1000 samples write
        /// and return 2000.
        /// </summary>
        public long WriteTraceData()
        {
            Byte[] traceDataBytes = new Byte[this.numberOfSamplesTotal * 2];
            // BlockCopy copies each ushort's bytes in memory order, so samples swapped by the Add
            // methods come out big-endian and unswapped ones stay in host order.
            System.Buffer.BlockCopy(this.traceBuffer, 0, traceDataBytes, 0, (int)(this.numberOfSamplesTotal*2));
            segyFileStream.Write(traceDataBytes, 0, (int)(this.numberOfSamplesTotal * 2));
            return (this.numberOfSamplesTotal * 2);
        }


        // Some data conversion utilities below
        // ------------------------------------
        private UInt32 SwapUnsignedInt(UInt32 source)
        {
            // Reverses four bytes: 0x11223344 becomes 0x44332211.
            return ((((source) << 24) & 0xff000000) | (((source) << 8) & 0x00ff0000) |
                    (((source) >> 8) & 0x0000ff00) | (((source) >> 24) & 0x000000ff));
        }


        private Int32 SwapSignedInt(int source)
        {
            // Shifting as uint avoids sign extension on the right shift; -2 (0xFFFFFFFE) becomes
            // 0xFEFFFFFF.
            uint temp = (uint)source;
            return (Int32)((((temp) << 24) & 0xff000000) | (((temp) << 8) & 0x00ff0000) |
                    (((temp) >> 8) & 0x0000ff00) | (((temp) >> 24) & 0x000000ff));
        }


        private static UInt16 SwapUnsignedShort(UInt16 source)
        {
            // Swaps the two bytes: 50 (0x0032) becomes 0x3200, which is 12800.
            return (UInt16)((((source) & 0xff) << 8) | (((source) >> 8) & 0xff));
        }


        private Int16 SwapSignedShort(Int16 source)
        {
            // The masks discard the sign bits that int promotion brings in, and the final cast
            // wraps: -10 (0xFFF6) becomes 0xF6FF, which is -2305.
            return (Int16)((((source) & 0xff) << 8) | (((source) >> 8) & 0xff));
        }


        private int GetFileHeaderSize()
        {
            // Follows the explicit layout, giving 3600 bytes.
            return Marshal.SizeOf(typeof(fileHeader));
        }



        private int GetTraceHeaderSize()
        {
            // Follows the explicit layout, giving 220 bytes, not the 240 that WriteTraceHeader
            // writes.
            return Marshal.SizeOf(typeof(traceHeader));
        }
    }
}
