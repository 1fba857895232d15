/*
 * Reads Klein sidescan .sdf files one ping record at a time and exposes each ping's samples and
 * navigation values to callers. The constructor opens the stream and calls PreReadPing, which
 * finds the record marker and takes the record's byte count and header version. ReadNextPing then
 * reads that many bytes into the shared dataBuffer and hands them to the v3 or v4 decoder. The
 * decoder fills a header struct, converts navigation and attitude into the public scaled fields,
 * and unpacks each active channel into its sample array. ReadNextPing ends by pre-reading the next
 * record, so the stream position, bytesToReadNextPing and headerVersion always describe the record
 * still to be read. Callers call ReadNextPing until END_OF_FILE is set, read the getters between
 * calls, and call CloseFile at the end.
 */
using System; using System.IO; using System.Windows.Forms;
namespace SDF2SegY {
 class KleinSDFfile {

/*   Representation of version 3.00 of the Klein sdf file format   */

  public struct KleinSystem3000HeaderV3 {
 /// <summary>
 /// Holds the fixed 256-byte v3 ping header. ReadKlein3000v3Ping fills each field from the record
 /// buffer at consecutive offsets in declaration order: each uint and float takes 4 bytes and each
 /// double takes 8 (numberBytes at 0, shipLat at 144, rawDataConfig at 252).
 /// </summary>
 public uint numberBytes;
 public uint pageVersion;
 public uint configuration;
 public uint pingNumber;
 public uint numSamples;
 public uint beamsToDisplay;
 public uint errorFlags;
 public uint range;
 public uint speedFish;
 public uint speedSound;
 public uint resMode;
 public uint txWaveform;
 public uint respDiv;
 public uint respFreq;
 public uint manualSpeedSwitch;
 public uint despeckleSwitch;
 public uint speedFilterSwitch;
 public uint year;
 public uint month;
 public uint day;
 public uint hour;
 public uint minute;
 public uint second;
 public uint hSecond;
 public uint fixTimeHour;
 public uint fixTimeMinute;
 public float fixTimeSecond;
 public float heading;
 public float pitch;
 public float roll;
 public float depth;
 public float altitude;
 public float temperature;
 public float speed;
 public float shipHeading;
 public float magneticVariation;
 public double shipLat;
 public double shipLon;
 public double fishLat;
 public double fishLon;
 public uint tvgPage;
 public uint headerSize;
  public uint fixTimeYear;
  public uint fixTimeMonth;
  public uint fixTimeDay;
  public float auxPitch;
  public float auxRoll;
  public float auxDepth;
  public float auxAlt;
    public float cableOut;
    public float fseconds;  //(seconds as a floating point number)
    public uint altimeter;
    public uint sampleFreq;
    public uint depressorType;
    public uint cableType;
    public float shieveXoff;
    public float sheiveYoff;
    public float shieveZoff;
    public float GPSheight;
    public uint rawDataConfig;
    // total header is: 256 BYTES
 
    }
  // next two lines represent this data acquired from the previous read ping event
  private uint bytesToReadNextPing;
  private uint headerVersion;

  /// <summary>
  /// Reused for every ping of the matching version. Each decode overwrites every field, so neither
  /// struct keeps any value from an earlier ping.
  /// </summary>
  private KleinSystem3000HeaderV3 thisV3header;
  private KleinSystem3000HeaderV4 thisV4header;


  private FileStream sdfFileStream;
  private long totalFileBytes; // total size in bytes of this file (used to check for End to Teh file

  /// <summary>
  /// Single scratch buffer shared by PreReadPing (12 bytes) and ReadNextPing (the whole record). A
  /// record larger than 128000 bytes makes the FileStream.Read call throw, which ReadNextPing
  /// catches and reports as end of file.
  /// </summary>
  private long dataBufferLength = 128000; // array size  of the binary buffer to read in data from the file
  private byte[] dataBuffer;

  /// <summary>
  /// Sample counts for the current ping. A count is only rewritten when its channel's configuration
  /// bits are set, so a ping without that channel keeps the previous ping's count together with its
  /// matching array.
  /// </summary>
  private ushort numLFPortSamples; // = (ushort)pingRecordSize/2;
  private ushort numLFStbdSamples; // = (ushort)pingRecordSize/2;
  private ushort numHFPortSamples; // = (ushort)pingRecordSize/2;
  private ushort numHFStbdSamples; // = (ushort)pingRecordSize/2;
  private ushort numSBPsamples;       // the number of sub bottom profile samples                   

  /// <summary>
  /// Sample arrays are newly allocated on each ping that carries the channel, sized by the count
  /// word that precedes each block in the record.
  /// </summary>
  public ushort[] portLF;
  public ushort[] stbdLF;
  public ushort[] portHF;
  public ushort[] stbdHF;
  short[] sbpV3;  //  for sdf file format version 3.0
  long[] sbpV4;   //  for sdf file format version 4.0
 
  /// <summary>
  /// Offsets in the record buffer where the first channel count word sits, directly after the fixed
  /// header of each version.
  /// </summary>
  short v3HeaderLength = 256;
  short v4HeaderLength = 512;
  /// <summary>
  /// Set when a read reaches the file length or when reading or decoding a record throws. Callers
  /// poll this after each ReadNextPing call.
  /// </summary>
  public bool END_OF_FILE = false;

  /// <summary>
  /// Per-channel sample statistics, computed only by the v4 decoder. For v3 files they stay at
  /// their defaults or at whatever the last v4 ping left.
  /// </summary>
  public double maxPortLF;
  public double minPortLF;
  public double avgPortLF;
  public double maxStbdLF;
  public double minStbdLF;
  public double avgStbdLF;
  public double maxPortHF;
  public double minPortHF;
  public double avgPortHF;
  public double maxStbdHF;
  public double minStbdHF;
  public double avgStbdHF;


  /// <summary>
  /// Values the decoders convert from the current header into the units noted beside each
  /// assignment, so callers do not need the raw header structs.
  /// </summary>
  public uint samplingFrequency;
  public uint pingNumber;
  public uint range;
  public uint depth;
  public uint altitude;
  public double sssLatitude;
  public double sssLongitude;
  public DateTime pingTime;
  public short heading;
  public short pitch;
  public short roll;
  public short soundVel;
	
  /// <summary>
  /// Opening order matters. PreReadPing must run first so that bytesToReadNextPing and
  /// headerVersion are set before ReadNextPing reads the first record. A missing or unreadable file
  /// throws from the FileStream constructor, because nothing here catches it.
  /// </summary>
  public KleinSDFfile(string fName){
   
    // open the input file in read only mode
    
   
      sdfFileStream = new FileStream(fName, FileMode.Open, FileAccess.Read);
      sdfFileName = fName;                                                        
      // Cached once. Every end-of-file test compares the stream position against this value.
      totalFileBytes = sdfFileStream.Length;  // used to check for end of file                    
			dataBuffer = new byte[dataBufferLength];
     
      numLFPortSamples = 0;                                
      numHFPortSamples = 0;                                
      numLFStbdSamples = 0;                                
      numHFStbdSamples = 0;                                
      numSBPsamples= 0;                                    
      END_OF_FILE = false;                                 

    thisV3header = new KleinSystem3000HeaderV3();          
    thisV4header = new KleinSystem3000HeaderV4();  

    // pre read the ping to obatin the header version, (3.00 or 4.00)
    // and to locate the size of the next ping since the 
    // current version has the ping information trailing the header 
    // information
    
    PreReadPing();

    //  read in the first ping in the file  
  
    ReadNextPing();
    
 
    }

  // *******************************************************  //

  public void ReadNextPing()
    {
  
      // This routine is separate from Open file to allow
      // polling of all pings in a file, a feature that is
      // used in searching the file for a specific ping

      
      try   
      {
         // The position test comes before the read. If the last PreReadPing already stopped at the
         // end of the file, no further record is read and the flag is set.
         if(sdfFileStream.Position >= totalFileBytes) 
         {
            END_OF_FILE = true;
            return;
	 }
         
	// The read starts at the record's byte-count field, where PreReadPing left the position. It
	// consumes exactly the length PreReadPing reported, leaving the stream at the next record's
	// marker.
	sdfFileStream.Read(dataBuffer,0,(int)bytesToReadNextPing);
         // headerVersion is a uint, so only a stored value of exactly 3000 selects the v3 decoder.
         // Any other value, for example 4000, goes to the v4 decoder.
         if(headerVersion == 3.0e3) 
           ReadKlein3000v3Ping(dataBuffer);
	 else
           ReadKlein3000v4Ping(dataBuffer);
      }
      catch
       {
	 // Catches any failure from the read or the decode, for example date fields that DateTime
	 // rejects. The method then returns without pre-reading, so no further ping is read after an
	 // error.
	 MessageBox.Show(String.Format("Error Reading File, File Byte Position {0}",sdfFileStream.Position));
	 END_OF_FILE = true;
	 return;
       }

	 // pre read the next ping to regather the header info
         PreReadPing();
    }//end of ReadNextPing()
  // **********************************************************
   private void PreReadPing()
    {
      // reads in 12 bytes which are: 

      // Ping Record Start Marker       	4 bytes
      // NumberOfBytesInPing: 		4 bytes
      // HeaderVersion:			4 bytes	

      try
	{   
          // The marker, byte count and version are read together as three 4-byte words. If these
          // 12 bytes end at or beyond the file length, the flag is set and the previous count and
          // version are left unchanged.
          sdfFileStream.Read(dataBuffer,0,12);
          if(sdfFileStream.Position >= totalFileBytes)
	   {
	     END_OF_FILE = true;
             return;
  	   }
       }

        catch
         {
          // A read failure here only shows a message. END_OF_FILE is not set, and the marker test
          // below still runs on whatever the buffer holds.
          MessageBox.Show(String.Format("Error Reading File, File Byte Position {0}",sdfFileStream.Position));
          return;					
	 } 

      // BitConverter reads the words in the machine's byte order, as do all the header and sample
      // conversions in the decoders.
      uint pingMarker = BitConverter.ToUInt32(dataBuffer,0);
         
      if(pingMarker == 0xFFFFFFFF)
          {
            // following data is the header version;
            // followed by the ping record  
            
	   bytesToReadNextPing = BitConverter.ToUInt32(dataBuffer, 4);
           headerVersion       = BitConverter.ToUInt32(dataBuffer, 8);   
           // Worked trace: the marker sits at file offset P, so after the 12-byte read the
           // position is P+12. Stepping back 8 bytes puts it at P+4, the byte-count field. The
           // record buffer then starts with numberBytes at offset 0, and headerVersion comes from
           // the same bytes the decoders read as pageVersion at offset 4.
           sdfFileStream.Position -= 8;                     // roll back the position to the start of the ping record   
          }

           else
	     MessageBox.Show(String.Format("Failed to locate Ping Marker 0xFFFFFFFF, PreReadPing Code Module"));
    
      return; 
     }// end of PreReadPing()
 
  // *****************************************************************

  private void ReadKlein3000v3Ping(byte[] buffer){

    // bPtr is the read cursor into the record buffer once the fixed header has been parsed. Every
    // header field below is read at a fixed offset that matches the layout of
    // KleinSystem3000HeaderV3.
    UInt32 bPtr = 0;

    // single ping buffer has already been read in from the file
    // now fill its contents into the appropriate variables and arrays

    thisV3header.numberBytes    = BitConverter.ToUInt32(buffer,0);
    thisV3header.pageVersion   = BitConverter.ToUInt32(buffer,4);
    thisV3header.configuration   = BitConverter.ToUInt32(buffer,8);
    thisV3header.pingNumber   = BitConverter.ToUInt32(buffer,12);
    thisV3header.numSamples   = BitConverter.ToUInt32(buffer,16);
    thisV3header.beamsToDisplay   = BitConverter.ToUInt32(buffer,20);
    thisV3header.errorFlags   = BitConverter.ToUInt32(buffer,24);
    thisV3header.range   = BitConverter.ToUInt32(buffer,28);
    thisV3header.speedFish   = BitConverter.ToUInt32(buffer,32);
    thisV3header.speedSound   = BitConverter.ToUInt32(buffer,36);
    thisV3header.resMode   = BitConverter.ToUInt32(buffer,40);
    thisV3header.txWaveform   = BitConverter.ToUInt32(buffer,44);
    thisV3header.respDiv   = BitConverter.ToUInt32(buffer,48);
    thisV3header.respFreq   = BitConverter.ToUInt32(buffer,52);
    thisV3header.manualSpeedSwitch   = BitConverter.ToUInt32(buffer,56);
    thisV3header.despeckleSwitch   = BitConverter.ToUInt32(buffer,60);
    thisV3header.speedFilterSwitch   = BitConverter.ToUInt32(buffer,64);
    thisV3header.year   = BitConverter.ToUInt32(buffer,68);
    thisV3header.month   = BitConverter.ToUInt32(buffer,72);
    thisV3header.day   = BitConverter.ToUInt32(buffer,76);
    thisV3header.hour   = BitConverter.ToUInt32(buffer,80);
    thisV3header.minute   = BitConverter.ToUInt32(buffer,84);
    thisV3header.second   = BitConverter.ToUInt32(buffer,88);
    thisV3header.hSecond   = BitConverter.ToUInt32(buffer,92);
    thisV3header.fixTimeHour   = BitConverter.ToUInt32(buffer,96);
    thisV3header.fixTimeMinute   = BitConverter.ToUInt32(buffer,100);
    thisV3header.fixTimeSecond   = BitConverter.ToSingle(buffer,104);
    thisV3header.heading   = BitConverter.ToSingle(buffer,108);
    thisV3header.pitch   = BitConverter.ToSingle(buffer,112);
    thisV3header.roll   = BitConverter.ToSingle(buffer,116);
    thisV3header.depth   = BitConverter.ToSingle(buffer,120);
    thisV3header.altitude   = BitConverter.ToSingle(buffer,124);
    thisV3header.temperature   = BitConverter.ToSingle(buffer,128);
    thisV3header.speed   = BitConverter.ToSingle(buffer,132);
    thisV3header.shipHeading   = BitConverter.ToSingle(buffer,136);
    thisV3header.magneticVariation  = BitConverter.ToSingle(buffer,140);
    thisV3header.shipLat   = BitConverter.ToDouble(buffer,144);
    thisV3header.shipLon   = BitConverter.ToDouble(buffer,152);
    thisV3header.fishLat   = BitConverter.ToDouble(buffer,160);
    thisV3header.fishLon   = BitConverter.ToDouble(buffer,168);
    thisV3header.tvgPage   = BitConverter.ToUInt32(buffer,176);
    thisV3header.headerSize  = BitConverter.ToUInt32(buffer,180);
   //-------------header extensions----------
   thisV3header.fixTimeYear = BitConverter.ToUInt32(buffer,184);
   // The extension fields fill offsets 184 to 255, completing the 256 bytes that v3HeaderLength
   // assumes.
   thisV3header.fixTimeMonth = BitConverter.ToUInt32(buffer,188);
   thisV3header.fixTimeDay = BitConverter.ToUInt32(buffer,192);
   thisV3header.auxPitch = BitConverter.ToSingle(buffer,196);
   thisV3header.auxRoll = BitConverter.ToSingle(buffer,200);
   thisV3header.auxDepth = BitConverter.ToSingle(buffer,204);
   thisV3header.auxAlt= BitConverter.ToSingle(buffer,208);
   thisV3header.cableOut = BitConverter.ToSingle(buffer,212);
   thisV3header.fseconds = BitConverter.ToSingle(buffer,216);
   thisV3header.altimeter = BitConverter.ToUInt32(buffer,220);
   thisV3header.sampleFreq = BitConverter.ToUInt32(buffer,224);
   thisV3header.depressorType = BitConverter.ToUInt32(buffer,228);
   thisV3header.cableType = BitConverter.ToUInt32(buffer,232);
   thisV3header.shieveXoff = BitConverter.ToSingle(buffer,236);
   thisV3header.sheiveYoff = BitConverter.ToSingle(buffer,240);
   thisV3header.shieveZoff = BitConverter.ToSingle(buffer,244); 
   thisV3header.GPSheight = BitConverter.ToSingle(buffer,248);
   thisV3header.rawDataConfig = BitConverter.ToUInt32(buffer,252);   
    //-------------end of header extension----
    //###########################################################
    //start of data
    //###########################################################

    // each side scan sample is an unsigned 16 bit integer; this module
    // takes the data from the binary buffer and passes it to the arrays
    // portLF, stbdLF, portHF and stbdHF
   
    samplingFrequency  = thisV3header.sampleFreq;    //  in Hz 
    // Worked example for range: a raw range of 75 becomes 750.
    pingNumber         = thisV3header.pingNumber;
    range              = thisV3header.range * 10;    // convert to cm
    // The float-to-uint cast truncates: a depth of 12.34 gives 123.4, stored as 123. Altitude is
    // handled the same way.
    depth              = (uint)(thisV3header.depth * 10);       // convert to tenths of metres
    altitude           = (uint)(thisV3header.altitude * 10);

    // A fish position of exactly zero in both latitude and longitude is taken to mean that no fish
    // position was recorded. In that case the ship position is used.
    if( thisV3header.fishLat == 0 && thisV3header.fishLon == 0)
       {
         // Worked conversion: a stored value of 0.7854 radians becomes about 45.0 degrees.
         sssLatitude        = thisV3header.shipLat * 180.0 / Math.PI;   // no fish position, use the ship position converted to degrees
         sssLongitude       = thisV3header.shipLon * 180.0 / Math.PI;
       }
    else
       {
         sssLatitude       = thisV3header.fishLat * 180.0 / Math.PI;    // otherwise convert them to degrees 
         sssLongitude      = thisV3header.fishLon * 180.0 / Math.PI;   
       }

    // hSecond is in hundredths of a second, so multiplying by 10 gives milliseconds: 37 becomes
    // 370. DateTime throws on an out-of-range field, for example a month of 0, and ReadNextPing
    // catches that.
    pingTime           = new  DateTime((int)thisV3header.year,(int)thisV3header.month,
                                       (int)thisV3header.day, (int)thisV3header.hour, (int)thisV3header.minute,
                                       (int)thisV3header.second, (int)thisV3header.hSecond * 10 );
   heading            = (short)(thisV3header.heading * 10);        // convert to 1/10th deg
   
   pitch              = (short)(thisV3header.pitch * 10);          // convert to 1/10th deg
    
   roll               = (short)(thisV3header.roll * 10.0);        // convert to 1/10th deg
   
   // Worked example: a speedSound of 15000 becomes 1500. The float-to-short casts for heading,
   // pitch and roll above truncate in the same way, so 123.45 degrees becomes 1234.
   soundVel           = (short)((float)thisV3header.speedSound/10.0);      // convert to meters/sec
  

   // Record body layout: each channel block is a 16-bit count word followed by that many 16-bit
   // samples. For example, 1000 LF port samples put the count at 256, the samples at 258 to 2257,
   // and the starboard count at 2258.
   UInt16 nSamples = BitConverter.ToUInt16(buffer, v3HeaderLength);          // nSamples is imediately following the header 256 bytes
                                   
   bPtr = (uint)v3HeaderLength + 2;                                    // the new buffer pointer 
   
   // A block is decoded only when both bits of its pair are set. If only one LF bit is set, this
   // block is skipped, and the count word just read is treated as the HF port count below.
   uint activeChannels = thisV3header.configuration &  0x0003;
      
        if(activeChannels == 3 )                                    /* 0x0003 both LF channels, read in the LF array*/
        {  
          numLFPortSamples = nSamples;
          portLF = new ushort[numLFPortSamples];

          for (Int32 ptr=0; ptr < numLFPortSamples; ++ptr)
		{
                    portLF[ptr] = BitConverter.ToUInt16(buffer,((int)bPtr)+(ptr * 2));
	        }

           // Each sample is 2 bytes, so the cursor advances by twice the count.
           bPtr += (uint)numLFPortSamples * 2;  // re-cord the buffer position

          numLFStbdSamples = BitConverter.ToUInt16(buffer, (int)bPtr);             // get the next U int 16 value, it is the number of starboard Lf soundings
          bPtr += 2;                                           // reset the buffer pointer
          
          stbdLF = new ushort[numLFStbdSamples];                        //  allocate storage for starboard Lf soundings
          
          //read in the starboard LF data

          for (Int32 ptr=0; ptr < numLFStbdSamples; ++ptr)
            {
              stbdLF[ptr] = BitConverter.ToUInt16(buffer,(int)bPtr+(ptr * 2));
	    }	

	    bPtr += (uint)(numLFStbdSamples) * 2;
  
          // The count word after the LF starboard block belongs to whichever block comes next. It
          // is carried in nSamples into the HF or SBP step.
          nSamples = BitConverter.ToUInt16(buffer, (int)bPtr);      // as before the next set of bytes represent the number of HF port samples
          bPtr += 2;                                             // adjust the buffer pointer again
        }

        // 0x000C selects bits 2 and 3. The test needs the masked value to equal 12, so both HF
        // channels must be active.
        activeChannels =  thisV3header.configuration &  0x000C;

        if (activeChannels == 12)                              /* 0x000C both HF channels  */
        {        
          numHFPortSamples = nSamples;
          portHF = new ushort[numHFPortSamples];
      
          for (Int32 ptr=0; ptr < numHFPortSamples; ++ptr)
	    {
             portHF[ptr] = BitConverter.ToUInt16(buffer,(int)bPtr+(ptr*2));
            }
     
           bPtr += (uint)numHFPortSamples * 2;

          numHFStbdSamples = BitConverter.ToUInt16(buffer,(int)bPtr); 
          bPtr += 2;
          
          stbdHF = new ushort[numHFStbdSamples];
        
          for (Int32 ptr=0; ptr < numHFStbdSamples; ++ptr)
	    {
                stbdHF[ptr] = BitConverter.ToUInt16(buffer, (int)(bPtr+(ptr*2)));
	    }

           bPtr += (uint)(numHFStbdSamples*2);
  
          nSamples = BitConverter.ToUInt16(buffer, (int)bPtr);     
          bPtr += 2;
        }
      

        // Bit 4 marks sub-bottom profiler data. Its samples are read as signed 16-bit values,
        // unlike the unsigned sidescan samples.
        activeChannels = thisV3header.configuration & 0x0010;

        if (activeChannels == 16)                       /* read in the sub bottom profiler 1 data */
        {   
         numSBPsamples = nSamples;
         sbpV3= new short[numSBPsamples];

          for(Int32 ptr=0; ptr < numSBPsamples; ++ptr)
            {
              sbpV3[ptr] = BitConverter.ToInt16(buffer, (int)bPtr + (ptr*2));
	    }
              bPtr += (uint)(numSBPsamples*2);
	}    
    }//end of Read Ping

  // ********************************************************

  private void ReadKlein3000v4Ping(byte[] buffer){

    // Follows the same decoding steps as ReadKlein3000v3Ping, but for a 512-byte header. It also
    // computes minimum, maximum and average values for each sidescan channel it decodes.
    UInt32 bPtr = 0;

    // single ping buffer has already been read in from the file
    // now fill its contents into the appropriate variables and arrays

    thisV4header.numberBytes            = BitConverter.ToUInt32(buffer,0);
    thisV4header.pageVersion            = BitConverter.ToUInt32(buffer,4);
    thisV4header.configuration          = BitConverter.ToUInt32(buffer,8);
    thisV4header.pingNumber             = BitConverter.ToUInt32(buffer,12);
    thisV4header.numSamples             = BitConverter.ToUInt32(buffer,16);
    thisV4header.beamsToDisplay         = BitConverter.ToUInt32(buffer,20);
    thisV4header.errorFlags             = BitConverter.ToUInt32(buffer,24);
    thisV4header.range                  = BitConverter.ToUInt32(buffer,28);
    thisV4header.speedFish              = BitConverter.ToUInt32(buffer,32);
    thisV4header.speedSound             = BitConverter.ToUInt32(buffer,36);
    thisV4header.resMode                = BitConverter.ToUInt32(buffer,40);
    thisV4header.txWaveform             = BitConverter.ToUInt32(buffer,44);
    thisV4header.respDiv                = BitConverter.ToUInt32(buffer,48);
    thisV4header.respFreq               = BitConverter.ToUInt32(buffer,52);
    thisV4header.manualSpeedSwitch      = BitConverter.ToUInt32(buffer,56);
    thisV4header.despeckleSwitch        = BitConverter.ToUInt32(buffer,60);
    thisV4header.speedFilterSwitch      = BitConverter.ToUInt32(buffer,64);
    thisV4header.year                   = BitConverter.ToUInt32(buffer,68);
    thisV4header.month                  = BitConverter.ToUInt32(buffer,72);
    thisV4header.day                    = BitConverter.ToUInt32(buffer,76);
    thisV4header.hour                   = BitConverter.ToUInt32(buffer,80);
    thisV4header.minute                 = BitConverter.ToUInt32(buffer,84);
    thisV4header.second                 = BitConverter.ToUInt32(buffer,88);
    thisV4header.hSecond                = BitConverter.ToUInt32(buffer,92);
    thisV4header.fixTimeHour            = BitConverter.ToUInt32(buffer,96);
    thisV4header.fixTimeMinute          = BitConverter.ToUInt32(buffer,100);
    thisV4header.fixTimeSecond          = BitConverter.ToSingle(buffer,104);
    thisV4header.heading                = BitConverter.ToSingle(buffer,108);
    thisV4header.pitch                  = BitConverter.ToSingle(buffer,112);
    thisV4header.roll                   = BitConverter.ToSingle(buffer,116);
    thisV4header.depth                  = BitConverter.ToSingle(buffer,120);
    thisV4header.altitude               = BitConverter.ToSingle(buffer,124);
    thisV4header.temperature            = BitConverter.ToSingle(buffer,128);
    thisV4header.speed                  = BitConverter.ToSingle(buffer,132);
    thisV4header.shipHeading            = BitConverter.ToSingle(buffer,136);
    thisV4header.magneticVariation      = BitConverter.ToSingle(buffer,140);
    thisV4header.shipLat                = BitConverter.ToDouble(buffer,144);
    thisV4header.shipLon                = BitConverter.ToDouble(buffer,152);
    thisV4header.fishLat                = BitConverter.ToDouble(buffer,160);
    thisV4header.fishLon                = BitConverter.ToDouble(buffer,168);
    thisV4header.tvgPage                = BitConverter.ToUInt32(buffer,176);
    thisV4header.headerSize             = BitConverter.ToUInt32(buffer,180);
   //-------------header extensions----------
      thisV4header.fixTimeYear          = BitConverter.ToUInt32(buffer,184);
      thisV4header.fixTimeMonth         = BitConverter.ToUInt32(buffer,188);
      thisV4header.fixTimeDay           = BitConverter.ToUInt32(buffer,192);
      thisV4header.auxPitch             = BitConverter.ToSingle(buffer,196);
      thisV4header.auxRoll              = BitConverter.ToSingle(buffer,200);
      thisV4header.auxDepth             = BitConverter.ToSingle(buffer,204);
      thisV4header.auxAlt               = BitConverter.ToSingle(buffer,208);
      thisV4header.cableOut             = BitConverter.ToSingle(buffer,212);
      thisV4header.fseconds             = BitConverter.ToSingle(buffer,216);
      thisV4header.altimeter            = BitConverter.ToUInt32(buffer,220);
      thisV4header.sampleFreq           = BitConverter.ToUInt32(buffer,224);
      thisV4header.depressorType        = BitConverter.ToUInt32(buffer,228);
      thisV4header.cableType            = BitConverter.ToUInt32(buffer,232);
      thisV4header.shieveXoff           = BitConverter.ToSingle(buffer,236);
      thisV4header.sheiveYoff           = BitConverter.ToSingle(buffer,240);
      thisV4header.shieveZoff           = BitConverter.ToSingle(buffer,244); 
      thisV4header.GPSheight            = BitConverter.ToSingle(buffer,248);
      thisV4header.rawDataConfig        = BitConverter.ToUInt32(buffer,252);   
    // -------------v4 header extensions ------------------
      thisV4header.header3ExtensionSize = BitConverter.ToUInt32(buffer,256);
      // The v4 extension fields start at offset 256, just after the v3-compatible part. The
      // channel data starts at v4HeaderLength (512), not directly after the last parsed field.
      thisV4header.sbpTxWaveform        = BitConverter.ToUInt32(buffer,260);
      thisV4header.sbpPreAmpGain        = BitConverter.ToUInt32(buffer,264);
      thisV4header.sbpDataRaw           = BitConverter.ToUInt32(buffer,268);
      thisV4header.sbpNumSamples        = BitConverter.ToUInt32(buffer,272);
      thisV4header.sbpSampleFreq        = BitConverter.ToUInt32(buffer,276);
      thisV4header.sbpTxWaveformVersion = BitConverter.ToUInt32(buffer,280);
      thisV4header.wingAngle            = BitConverter.ToSingle(buffer,284);
      thisV4header.emergencySwitchState = BitConverter.ToUInt32(buffer,288);
      thisV4header.laybackMethod        = BitConverter.ToUInt32(buffer,292);
      thisV4header.laybackFishLat       = BitConverter.ToDouble(buffer,296);
      thisV4header.laybackFishLon       = BitConverter.ToDouble(buffer,304);
      thisV4header.fishHeadingOffset    = BitConverter.ToSingle(buffer,312);
      thisV4header.pressureSensorOffset = BitConverter.ToSingle(buffer,316);
      thisV4header.tpuSwVersion         = BitConverter.ToUInt32(buffer,320);
      thisV4header.capabilityMask       = BitConverter.ToUInt32(buffer,324);
      thisV4header.txVersion            = BitConverter.ToUInt32(buffer,328);
      // ------------------reserved assigned variables-----
      thisV4header.numSamplesExtra = BitConverter.ToUInt32(buffer, 332);
      thisV4header.reserved305 = BitConverter.ToUInt32(buffer,336);
      thisV4header.reserved306 = BitConverter.ToUInt32(buffer,340);
      thisV4header.reserved307 = BitConverter.ToUInt32(buffer,344);
      thisV4header.reserved308 = BitConverter.ToUInt32(buffer,348);
      thisV4header.reserved309 = BitConverter.ToUInt32(buffer,352);
      thisV4header.reserved310 = BitConverter.ToUInt32(buffer,356);
      thisV4header.reserved311 = BitConverter.ToUInt32(buffer,360);
      thisV4header.reserved312 = BitConverter.ToUInt32(buffer,364);
      thisV4header.reserved313 = BitConverter.ToUInt32(buffer,368);
      thisV4header.reserved314 = BitConverter.ToUInt32(buffer,372);
      thisV4header.reserved315 = BitConverter.ToUInt32(buffer,336);
      thisV4header.reserved316 = BitConverter.ToUInt32(buffer,340);
      thisV4header.reserved317 = BitConverter.ToUInt32(buffer,344);
      thisV4header.reserved318 = BitConverter.ToUInt32(buffer,348);
      thisV4header.reserved319 = BitConverter.ToUInt32(buffer,352);
      thisV4header.reserved320 = BitConverter.ToUInt32(buffer,356);	
      thisV4header.reserved321 = BitConverter.ToUInt32(buffer,360);
      thisV4header.reserved322 = BitConverter.ToUInt32(buffer,364);
      thisV4header.reserved323 = BitConverter.ToUInt32(buffer,368);
      thisV4header.reserved324 = BitConverter.ToUInt32(buffer,372);
      thisV4header.reserved325 = BitConverter.ToUInt32(buffer,376);
      thisV4header.reserved326 = BitConverter.ToUInt32(buffer,380);
      thisV4header.reserved327 = BitConverter.ToUInt32(buffer,384);
      thisV4header.reserved328 = BitConverter.ToUInt32(buffer,388);
      thisV4header.reserved329 = BitConverter.ToUInt32(buffer,392);
      thisV4header.reserved330 = BitConverter.ToUInt32(buffer,396);
      thisV4header.reserved331 = BitConverter.ToUInt32(buffer,400);
      thisV4header.reserved332 = BitConverter.ToUInt32(buffer,404);
      thisV4header.reserved333 = BitConverter.ToUInt32(buffer,408);
      thisV4header.reserved334 = BitConverter.ToUInt32(buffer,412);
      thisV4header.reserved335 = BitConverter.ToUInt32(buffer,416);
      thisV4header.reserved336 = BitConverter.ToUInt32(buffer,420);
      thisV4header.reserved337 = BitConverter.ToUInt32(buffer,424);
      thisV4header.reserved338 = BitConverter.ToUInt32(buffer,428);
      thisV4header.reserved339 = BitConverter.ToUInt32(buffer,432);
      thisV4header.reserved340 = BitConverter.ToUInt32(buffer,436);
      thisV4header.reserved341 = BitConverter.ToUInt32(buffer,440);
      thisV4header.reserved342 = BitConverter.ToUInt32(buffer,444);
      thisV4header.reserved343 = BitConverter.ToUInt32(buffer,448);
      thisV4header.reserved344 = BitConverter.ToUInt32(buffer,452);
      thisV4header.reserved345 = BitConverter.ToUInt32(buffer,456);
      thisV4header.reserved346 = BitConverter.ToUInt32(buffer,460);
      thisV4header.reserved347 = BitConverter.ToUInt32(buffer,464);
      thisV4header.reserved348 = BitConverter.ToUInt32(buffer,468);
    
    
   

    // each side scan sample is an unsigned 16 bit integer; this module
    // takes the data from the binary buffer and passes it to the arrays
    // portLF, stbdLF, portHF and stbdHF
   
    samplingFrequency  = thisV4header.sampleFreq;    //  in Hz
    // The unit conversions, the ship or fish position choice, and the radians-to-degrees step
    // match the v3 decoder.
    pingNumber         = thisV4header.pingNumber;
    range              = thisV4header.range * 10;    // convert to cm
    depth              = (uint)(thisV4header.depth * 10);
    altitude           = (uint)(thisV4header.altitude * 10);

    if( thisV4header.fishLat == 0 && thisV4header.fishLon == 0)
       {
         sssLatitude        = thisV4header.shipLat * 180.0 / Math.PI;   // no fish position, use the ship position converted to degrees
         sssLongitude       = thisV4header.shipLon * 180.0 / Math.PI;
       }
    else
       {
         sssLatitude       = thisV4header.fishLat * 180.0 / Math.PI;    // otherwise convert them to degrees 
         sssLongitude      = thisV4header.fishLon * 180.0 / Math.PI;   
       }

    // Milliseconds come from the fractional part of fseconds instead of hSecond. For example,
    // fseconds of 12.5 gives 0.5 × 1000 = 500 ms.
    pingTime           = new  DateTime((int)thisV4header.year,(int)thisV4header.month,
                                       (int)thisV4header.day, (int)thisV4header.hour, (int)thisV4header.minute,
                                       (int)thisV4header.second, (int)(thisV4header.fseconds % 1 * 1000) );
   heading            = (short)(thisV4header.heading * 10);        // convert to 1/10th deg
   
   pitch              = (short)(thisV4header.pitch * 10);          // convert to 1/10th deg
    
   roll               = (short)(thisV4header.roll * 10.0);        // convert to 1/10th deg
   
   soundVel           = (short)((float)thisV4header.speedSound/10.0);      // convert to meters/sec
  

   // The first count word sits at offset 512, so the first LF port sample starts at 514.
   UInt16 nSamples = BitConverter.ToUInt16(buffer, v4HeaderLength);          // nSamples is imediately following the header 512 bytes
                                   
   bPtr = (uint)v4HeaderLength + 2;                                    // the new buffer pointer 
   
   uint activeChannels = thisV4header.configuration &  0x0003;
      
        if(activeChannels == 3 )                                    /* 0x0003 both LF channels, read in the LF array*/
        {  
          numLFPortSamples = nSamples;
          portLF = new ushort[numLFPortSamples];

          // Minimums start at 32768 and maximums at 0 before each scan. The statistics are reset
          // only when the LF pair is present, so a ping without LF leaves the previous ping's
          // values.
          maxPortLF = 0;
          maxStbdLF = 0;
          minPortLF = 32768;
          minStbdLF = 32768;

          double sum = 0;
          for (Int32 ptr=0; ptr < numLFPortSamples; ++ptr)
		{
                     portLF[ptr] = BitConverter.ToUInt16(buffer,(int)bPtr+(ptr*2));
  
                    if (portLF[ptr] < minPortLF )
			minPortLF =  portLF[ptr];
	
	            if (portLF[ptr] > maxPortLF)
			maxPortLF =  portLF[ptr];

                    sum +=  portLF[ptr];
	        }


           // Division in double: with a count of 0 the loop never runs and the result is 0/0,
           // which is NaN.
           avgPortLF = sum/ numLFPortSamples;
           sum = 0;
           
           // sum was reset just above so the starboard average does not include the port samples.
           bPtr += (uint)numLFPortSamples * 2;

          numLFStbdSamples = BitConverter.ToUInt16(buffer, (int)bPtr); 
          bPtr += 2;
          
          stbdLF = new UInt16[numLFStbdSamples];
      
          for (Int32 ptr=0; ptr < numLFStbdSamples; ++ptr)
            {
              stbdLF[ptr] = BitConverter.ToUInt16(buffer,(int)bPtr+(ptr*2));
  
              if (stbdLF[ptr] < minStbdLF)
	 	   minStbdLF =  stbdLF[ptr];
	
	      if(stbdLF[ptr] > maxStbdLF)
		   maxStbdLF =  stbdLF[ptr];

              sum += stbdLF[ptr];
	    }	

            // Worked example: starboard samples 100, 300 and 200 give a minimum of 100, a maximum
            // of 300 and an average of 200.
            avgStbdLF = sum/numLFStbdSamples ;


	    bPtr += (uint)(numLFStbdSamples*2);
  
          nSamples = BitConverter.ToUInt16(buffer, (int)bPtr);     
          bPtr += 2;
        }
        // The HF block reuses the count word left in nSamples by the LF step. If the LF step was
        // skipped, it uses the word at offset 512.
        activeChannels =   thisV4header.configuration &  0x000C;

        if (activeChannels == 12) /* 0x000C both HF channels  */
        {        
          numHFPortSamples = nSamples;
          portHF = new UInt16[numHFPortSamples];
     
          // The HF statistics reset independently of the LF ones, following the same method.
          maxPortHF = 0;
          minPortHF = 32768;
          maxStbdHF = 0;
          minStbdHF = 32768;
          double sum = 0;
          for (Int32 ptr=0; ptr < numHFPortSamples; ++ptr)
	    {
             portHF[ptr] = BitConverter.ToUInt16(buffer,(int)bPtr+(ptr*2));
  
             if (portHF[ptr] < minPortHF)
		minPortHF =  portHF[ptr];
	
	    if(portHF[ptr] > maxPortHF)
		maxPortHF =  portHF[ptr];

             sum += portHF[ptr];
            }

           avgPortHF = sum/numHFPortSamples;

           // sum is cleared between the port and starboard HF channels for the same reason as in
           // the LF block.
           sum = 0;
           bPtr += (uint)numHFPortSamples * 2;

          numHFStbdSamples = BitConverter.ToUInt16(buffer,(int)bPtr); 
          bPtr += 2;
          stbdHF = new UInt16[numHFStbdSamples];
          
          for (Int32 ptr=0; ptr < numHFStbdSamples; ++ptr)
	    {
                stbdHF[ptr] = BitConverter.ToUInt16(buffer, (int)(bPtr+(ptr*2)));
             if (stbdHF[ptr] < minStbdHF)
		minStbdHF =  stbdHF[ptr];
	
	    if(stbdHF[ptr] > maxStbdHF)
		maxStbdHF =  stbdHF[ptr];

            sum += stbdHF[ptr];
	    }

           avgStbdHF = sum/numHFStbdSamples;
        

           bPtr += (uint)(numHFStbdSamples*2);
  
          nSamples = BitConverter.ToUInt16(buffer, (int)bPtr);     
          bPtr += 2;
        }
      
        // Bit 4 again marks sub-bottom data, using the count word that follows the last decoded
        // sidescan block.
        activeChannels = thisV4header.configuration  & 0x0010;

        if (activeChannels == 16)                       /* read in the sub bottom profiler 1 data */
        {   
           numSBPsamples = nSamples;
           // In version 4 files the sub-bottom samples are also stored in sbpV3 as signed 16-bit
           // values.
           sbpV3 = new short[numSBPsamples];

              for(Int32 ptr=0; ptr < numSBPsamples; ++ptr)
              {
                sbpV3[ptr] = BitConverter.ToInt16(buffer, (int)bPtr + (ptr*2));
  
	      }
           bPtr +=  (uint)(numSBPsamples*2);
	}
     } //end of Read Ping

   /*  convenience functions  follow  */

  public double [] GetPortLFData()             // returns the port LF data acquired on the most recent ping already read from the file
  {
     // Copies into a new array, so callers can change the result without touching the stored
     // samples. The length is the stored port LF count, so before any LF ping has been decoded the
     // result is empty.
     double[] data = new double[numLFPortSamples];                // allocate space for the double data
     
     for(UInt32 i=0; i < numLFPortSamples;++i)
          data[i] = portLF[i];                       // fills the structure with the short ints as doubles
 
     return data;
  }

  public double [] GetStbdLFData()             // same as above, for data acquired by the starboard side LF channel
  {
     // The copy has the current starboard LF count as its length. The source array belongs to the
     // same ping as the count, because both are updated together.
     double[] data = new double[numLFStbdSamples];

     for( UInt32 i = 0; i < numLFStbdSamples; ++i)
          data[i] = stbdLF[i];
 
     return data;
  }

  public double []  GetPortHFData()             // returns the most recent HF ping port side
   {
     // Same copy method as the LF getters, using the HF port count and array.
     double[] data = new double[numHFPortSamples];
     
     for(UInt32 i=0; i < numHFPortSamples;++i)
          data[i] = portHF[i];
 
     return data;
  }

   public double [] GetStbdHFData()              // stbd side
   {
     // Returns an empty array until a ping has been decoded with both HF bits set.
     double[] data = new double[numHFStbdSamples];
     
     for(UInt32 i = 0; i < numHFStbdSamples; ++i)
          data[i] = stbdHF[i];
 
     return data;
  }
 
  public long GetFilesSizeBytes()                // returns the file size in byte
    {
      return totalFileBytes;
    }

   public long GetCurrentFilePositionBytes()    // returns the current file position according to the stream
    {
      return sdfFileStream.Position;
    
    }

   public ushort GetNumberOfSamplesPerTrace()    // returns the number of samples per trace
    {
       // The trace length is taken from the LF port channel only. It is 0 if no ping with both LF
       // channels has been decoded.
       return numLFPortSamples;
    }

   public void CloseFile()                       // closes the SDF file once the caller is done with it
    {
       // After this call, further ReadNextPing calls fail on the closed stream. The catch in
       // ReadNextPing reports this and sets END_OF_FILE.
       sdfFileStream.Close();
    }

  //*************** member variables **********
private string sdfFileName;
 /// <summary>
 /// Holds the 512-byte v4 ping header. Every field from numberBytes through rawDataConfig sits at
 /// the same offset as in the v3 struct, and the fields after it are filled from offset 256 onward
 /// by ReadKlein3000v4Ping.
 /// </summary>
 public struct KleinSystem3000HeaderV4
 {
 public uint numberBytes;
 public uint pageVersion;
 public uint configuration;
 public uint pingNumber;
 public uint numSamples;
 public uint beamsToDisplay;
 public uint errorFlags;
 public uint range;                                 
 public uint speedFish;                           
 public uint speedSound;                          
 public uint resMode;                              
 public uint txWaveform;
 public uint respDiv;
 public uint respFreq;
 public uint manualSpeedSwitch;
 public uint despeckleSwitch;
 public uint speedFilterSwitch;
 public uint year;
 public uint month;
 public uint day;
 public uint hour;
 public uint minute;
 public uint second;
 public uint hSecond;
 public uint fixTimeHour;
 public uint fixTimeMinute;
 public float fixTimeSecond;
 public float heading;
 public float pitch;
 public float roll;
 public float depth;
 public float altitude;
 public float temperature;
 public float speed;
 public float shipHeading;
 public float magneticVariation;
 public double shipLat;
 public double shipLon;
 public double fishLat;
 public double fishLon;
 public uint tvgPage;
 public uint headerSize;
  public uint fixTimeYear;
  public uint fixTimeMonth;
  public uint fixTimeDay;
  public float auxPitch;
  public float auxRoll;
  public float auxDepth;
  public float auxAlt;
    public float cableOut;
    public float fseconds;
    public uint altimeter;
    public uint sampleFreq;
    public uint depressorType;
    public uint cableType;
    public float shieveXoff;
    public float sheiveYoff;
    public float shieveZoff;
    public float GPSheight;
    public uint rawDataConfig;
    /// <summary>
    /// The first v4 extension field, read at offset 256. The fields that follow it are 4 bytes
    /// wide, except the two layback doubles at 296 and 304.
    /// </summary>
    public uint header3ExtensionSize;
    public uint sbpTxWaveform;
    public uint sbpPreAmpGain;
    public uint sbpDataRaw;
    public uint sbpNumSamples;
    public uint sbpSampleFreq;
    public uint sbpTxWaveformVersion;
    public float wingAngle;
    public uint emergencySwitchState;
    public uint laybackMethod;
    public double laybackFishLat;
    public double laybackFishLon;
    public float fishHeadingOffset;
    public float pressureSensorOffset;
    public uint tpuSwVersion;
    public uint capabilityMask;
    public uint txVersion;
    // ------------------v4 reserved assigned variables---
    public uint numSamplesExtra;
    public uint reserved305;
    public uint reserved306;
    public uint reserved307;
    public uint reserved308;
    public uint reserved309;
    public uint reserved310;
    public uint reserved311;
    public uint reserved312;
    public uint reserved313;
    public uint reserved314;
    public uint reserved315;
    public uint reserved316;
    public uint reserved317;
    public uint reserved318;
    public uint reserved319;
    public uint reserved320;
    public uint reserved321;
    public uint reserved322;
    public uint reserved323;
    public uint reserved324;
    public uint reserved325;
    public uint reserved326;
    public uint reserved327;
    public uint reserved328;
    public uint reserved329;
    public uint reserved330;
    public uint reserved331;
    public uint reserved332;
    public uint reserved333;
    public uint reserved334;
    public uint reserved335;
    public uint reserved336;
    public uint reserved337;
    public uint reserved338;
    public uint reserved339;
    public uint reserved340;
    public uint reserved341;
    public uint reserved342;
    public uint reserved343;
    public uint reserved344;
    public uint reserved345;
    public uint reserved346;
    public uint reserved347;
    public uint reserved348;
   }

}// end of class

}//end of namespace
