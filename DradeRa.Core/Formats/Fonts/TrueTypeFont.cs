/*
 * Reads basic facts from TrueType font bytes: the metrics and family name, the glyph for a code
 * point, and the advance width of a glyph. Each public method parses independently from offset
 * zero. Each one passes collection input through TrueTypeCollection.Unwrap with index 0 when
 * IsCollection reports true, checks the sfnt version and then finds tables through FindTable. The
 * methods share no state, need no call order, and report failure as Ok false or a zero result
 * rather than by throwing.
 */
namespace DradeRa.Core.Formats.Fonts;

public static class TrueTypeFont {
  static ushort ReadU16(byte[]b,int i)=>(ushort)((b[i]<<8)|b[i+1]);
  static uint ReadU32(byte[]b,int i)=>(uint)((b[i]<<24)|(b[i+1]<<16)|(b[i+2]<<8)|b[i+3]);
  static short ReadS16(byte[]b,int i)=>(short)((b[i]<<8)|b[i+1]);
  /// <summary>
  /// The Safe readers return 0 instead of reading when the field would run past len. The plain
  /// readers above rely on callers to bounds-check first.
  /// </summary>
  static int ReadU16Safe(byte[]b,int i,int len)=>i<0||i+2>len?0:(b[i]<<8)|b[i+1];
  static int ReadU32Safe(byte[]b,int i,int len)=>i<0||i+4>len?0:(b[i]<<24)|(b[i+1]<<16)|(b[i+2]<<8)|b[i+3];
  /// <summary>
  /// Converts from unsigned to signed by hand, so bytes FF FE give 65534, which becomes -2.
  /// </summary>
  static int ReadS16Safe(byte[]b,int i,int len){int v=i<0||i+2>len?0:(b[i]<<8)|b[i+1];if(v>32767)v-=65536;return v;}

  /// <summary>
  /// The table directory starts after the 12-byte header, with one 16-byte record per table holding
  /// the tag at +0 and the table offset at +8. Returns -1 when the tag is absent or the directory
  /// is truncated.
  /// </summary>
  static int FindTable(byte[]data,int numTables,string tag){
    for(int i=0;i<numTables;i++){
      int rec=12+i*16;
      if(rec+16>data.Length)return-1;
      if(data[rec]==tag[0]&&data[rec+1]==tag[1]&&data[rec+2]==tag[2]&&data[rec+3]==tag[3])return ReadU32Safe(data,rec+8,data.Length);
    }
    return-1;
  }

  public static TtfInfo ReadInfo(byte[]data){
    var info=new TtfInfo{Ok=false,FsType=-1};
    try{
      if(data==null||data.Length<12){info.Error="글꼴 파일이 아닙니다";return info;}
      if(TrueTypeCollection.IsCollection(data)){data=TrueTypeCollection.Unwrap(data,0);if(TrueTypeCollection.IsCollection(data)){info.Error="글꼴 묶음(TTC)을 읽지 못했습니다";return info;}}
      uint tag=ReadU32(data,0);
      if(tag!=0x00010000&&tag!=0x74727565){info.Error="모르는 글꼴 꼴입니다";return info;}
      int numTables=ReadU16(data,4);
      int headOff=FindTable(data,numTables,"head");
      int maxpOff=FindTable(data,numTables,"maxp");
      int hheaOff=FindTable(data,numTables,"hhea");
      int os2Off=FindTable(data,numTables,"OS/2");
      int nameOff=FindTable(data,numTables,"name");
      if(headOff<0||maxpOff<0){
        var missing=new System.Collections.Generic.List<string>();
        if(headOff<0)missing.Add("head");
        if(maxpOff<0)missing.Add("maxp");
        info.Error="필요한 표가 없습니다: "+string.Join(", ",missing);
        return info;
      }
      // Each field read is preceded by a length check on the bytes it needs; unitsPerEm is at
      // head+18 and numGlyphs at maxp+4.
      if(headOff+20>data.Length){info.Error="필요한 표가 없습니다: head";return info;}
      info.UnitsPerEm=ReadU16(data,headOff+18);
      if(maxpOff+6>data.Length){info.Error="필요한 표가 없습니다: maxp";return info;}
      info.GlyphCount=ReadU16(data,maxpOff+4);
      if(hheaOff>=0&&hheaOff+8<=data.Length){info.Ascender=ReadS16(data,hheaOff+4);info.Descender=ReadS16(data,hheaOff+6);}
      if(os2Off>=0&&os2Off+10<=data.Length)info.FsType=ReadU16(data,os2Off+8);
      // Scans the 12-byte name records for nameId 1. A platform 3 string is decoded as UTF-16
      // big-endian, and a later match overwrites an earlier one. A platform 1 string is kept only
      // as a Latin-1 fallback for when no platform 3 entry is found.
      if(nameOff>=0&&nameOff+6<=data.Length){
        int count=ReadU16(data,nameOff+2),strOff=ReadU16(data,nameOff+4);
        string found="",fallback="";
        for(int i=0;i<count;i++){
          int r=nameOff+6+i*12;
          if(r+12>data.Length)break;
          int platform=ReadU16(data,r);
          int nameId=ReadU16(data,r+6);
          int len=ReadU16(data,r+8),off=ReadU16(data,r+10);
          if(nameId!=1)continue;
          int pos=nameOff+strOff+off;
          if(pos+len>data.Length)continue;
          if(platform==3)found=System.Text.Encoding.BigEndianUnicode.GetString(data,pos,len);
          else if(platform==1)fallback=System.Text.Encoding.Latin1.GetString(data,pos,len);
        }
        info.Family=found!=""?found:fallback;
      }
      // FsType stays -1 when no OS/2 table was read, which counts as embeddable. Otherwise bit
      // 0x0002 forbids embedding, so an FsType of 2 gives false and 8 gives true.
      info.CanEmbed=(info.FsType==-1)||((info.FsType&0x0002)==0);
      info.Ok=true;
      info.Error="";
    }catch{info.Ok=false;if(info.Error=="")info.Error="글꼴 파일이 아닙니다";}
    return info;
  }

  public static int GlyphOf(byte[]data,int codePoint){
    try{
      if(data==null||data.Length<12)return 0;
      if(TrueTypeCollection.IsCollection(data))data=TrueTypeCollection.Unwrap(data,0);
      uint tag=ReadU32(data,0);
      if(tag!=0x00010000&&tag!=0x74727565)return 0;
      int numTables=ReadU16(data,4);
      int cmapOff=FindTable(data,numTables,"cmap");
      if(cmapOff<0||cmapOff+4>data.Length)return 0;
      int nSubtables=ReadU16(data,cmapOff+2);
      int bestFormat=-1,subOff=-1;
      // A (3,10) subtable wins at once. A (3,1) subtable replaces any earlier choice. A platform 0
      // subtable is used only if nothing was chosen before it. The subtable's own format field,
      // not bestFormat, decides how it is parsed.
      for(int i=0;i<nSubtables;i++){
        int rec=cmapOff+4+i*8;
        if(rec+8>data.Length)break;
        int platform=ReadU16(data,rec);
        int encoding=ReadU16(data,rec+2);
        int offset=ReadU32Safe(data,rec+4,data.Length);
        if(platform==3&&encoding==10){bestFormat=12;subOff=offset;break;}
        if(platform==3&&encoding==1&&bestFormat!=12){bestFormat=4;subOff=offset;}
        if(platform==0&&bestFormat==-1){bestFormat=4;subOff=offset;}
      }
      if(subOff<0)return 0;
      int abs=cmapOff+subOff;
      if(abs+2>data.Length)return 0;
      int format=ReadU16(data,abs);
      if(format==4){
        if(codePoint>0xFFFF)return 0;
        if(abs+14>data.Length)return 0;
        // The header stores segCount times two, so 8 means 4 segments. startCodes skips the 2-byte
        // pad after endCodes: with 4 segments it begins at abs+24.
        int segCount=ReadU16(data,abs+6)/2;
        int endCodes=abs+14;
        int startCodes=endCodes+segCount*2+2;
        int idDelta=startCodes+segCount*2;
        int idRange=idDelta+segCount*2;
        if(idRange+segCount*2>data.Length)return 0;
        for(int seg=0;seg<segCount;seg++){
          int end=ReadU16(data,endCodes+seg*2);
          if(codePoint<=end){
            int start=ReadU16(data,startCodes+seg*2);
            if(codePoint<start)return 0;
            int delta=ReadS16(data,idDelta+seg*2);
            int iro=ReadU16(data,idRange+seg*2);
            // With no range offset, the delta is added modulo 65536: code point 0x41 with delta
            // -29 gives glyph 36.
            if(iro==0)return(codePoint+delta)&0xFFFF;
            // The offset is relative to this segment's own idRangeOffset slot, which is why it is
            // added to that slot's address.
            int glyphAddr=idRange+seg*2+iro+2*(codePoint-start);
            if(glyphAddr+2>data.Length)return 0;
            int glyph=ReadU16(data,glyphAddr);
            if(glyph==0)return 0;
            return(glyph+delta)&0xFFFF;
          }
        }
        return 0;
      }
      if(format==12){
        if(abs+16>data.Length)return 0;
        int nGroups=ReadU32Safe(data,abs+12,data.Length);
        for(int i=0;i<nGroups;i++){
          int g=abs+16+i*12;
          if(g+12>data.Length)break;
          int startChar=ReadU32Safe(data,g,data.Length);
          int endChar=ReadU32Safe(data,g+4,data.Length);
          int startGlyph=ReadU32Safe(data,g+8,data.Length);
          // Groups map runs consecutively: startChar 0x1F600 with startGlyph 500 maps 0x1F602 to
          // glyph 502.
          if(codePoint>=startChar&&codePoint<=endChar)return startGlyph+(codePoint-startChar);
        }
        return 0;
      }
      return 0;
    }catch{return 0;}
  }

  public static int AdvanceOf(byte[]data,int glyphId){
    try{
      if(data==null||data.Length<12||glyphId<0)return 0;
      if(TrueTypeCollection.IsCollection(data))data=TrueTypeCollection.Unwrap(data,0);
      uint tag=ReadU32(data,0);
      if(tag!=0x00010000&&tag!=0x74727565)return 0;
      int numTables=ReadU16(data,4);
      int hheaOff=FindTable(data,numTables,"hhea");
      int hmtxOff=FindTable(data,numTables,"hmtx");
      if(hheaOff<0||hmtxOff<0)return 0;
      if(hheaOff+36>data.Length)return 0;
      int numHMetrics=ReadU16(data,hheaOff+34);
      if(numHMetrics==0)return 0;
      // Glyphs past numHMetrics share the last record's advance: with 3 metrics, glyph 7 reads the
      // record at hmtxOff+8.
      if(glyphId<numHMetrics){
        int o=hmtxOff+glyphId*4;
        if(o+2>data.Length)return 0;
        return ReadU16(data,o);
      }else{
        int o=hmtxOff+(numHMetrics-1)*4;
        if(o+2>data.Length)return 0;
        return ReadU16(data,o);
      }
    }catch{return 0;}
  }
}
