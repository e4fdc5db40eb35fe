/*
 * Builds a DER byte stream in one growable byte array that the Pointer cursors walk: pStart marks
 * offset 0 and pOut the next free byte, so getSize is their distance and getEncoded copies that
 * prefix. Primitive add methods write tag, length and content directly at pOut after enlarge has
 * made room. Constructed values are opened with a one-byte placeholder length, and their start
 * offsets are kept on the seqLst stack. They are closed either by End, which computes the real
 * length and shifts the content when that length needs more than one byte, or by Stop, which keeps
 * the indefinite form and appends an end-of-contents pair. Begin and End/Stop calls must nest like
 * brackets.
 */
using System;
using System.Text;

namespace BridaVia
{
	/// <summary>
	/// Представляет собой простой DER-кодировщик
	/// </summary>
   public class DerEncoder {
    /// <summary>
    /// Owns the backing array; enlarge replaces it, after which pStart and pOut are rebuilt over
    /// the new array.
    /// </summary>
    private Pointer boxPtr;		// serialize data reserved for ASN.1 struct
    /// <summary>
    /// Both cursors share boxPtr's array; pStart stays at 0 (SpecificStop moves it and moves it
    /// back), while pOut advances with every byte written.
    /// </summary>
    private Pointer pStart, pOut;
    private int boxSize;			// максимальный размер, который может вместить в себя буфер

	/// <summary>
	/// Number of constructed values currently open; at 0, End and Stop calls do nothing.
	/// </summary>
	private int seqDeep;			// количество неизвестных длин
	/// <summary>
	/// Offset of each open value's tag byte, indexed from 1 because seqDeep is raised before
	/// storing, so levels 1 to 29 fit.
	/// </summary>
	private int[] seqLst = new int[30];	// стек последовательностей
	 
   public DerEncoder(){
        boxSize = 768;
        boxPtr = new Pointer(new byte[boxSize]);
		pStart = boxPtr.ClonePos(0);
		pOut = pStart.ClonePos(0);
		seqDeep = 0;

    }	

	/// <summary>
	/// размер данных в DER-кодировке
	/// </summary>
	/// <returns>размер</returns>
	public int getSize(){
       return pOut._pos - pStart._pos;
    }

	/// <summary>
	/// извлечение DER из буфера класса
	/// </summary>
	/// <returns>DER-кодировка</returns>
	public byte[] getEncoded(){
        // With nothing written the size is 0, and Pointer.Copy then returns null rather than an
        // empty array.
        return pStart.Copy(getSize());
    }

	// ============================================ методы записи данных ===================================================
	// не используем метод для записи кодовых слов, потому что неизвестно, как учесть выделение памяти

	/// <summary>
	/// начало последовательности (DER.SequenceBegin)
	/// </summary>
	/// <param name="tag">DER-тэг</param>
    public void SpecificBegin(byte tag){

        enlarge(0);

		seqDeep++;
        seqLst[seqDeep] = getSize();		// запоминаем позицию
      	pOut.Current = tag; pOut.Next();
      	// 0x80 is the indefinite-length marker, kept as a one-byte placeholder that SpecificEnd
      	// overwrites or SpecificStop keeps.
      	pOut.Current = 128; pOut.Next();
    }

	/// <summary>
	/// конец последовательности (DER.SequenceEnd)
	/// </summary>
    public void SpecificEnd(){
		if(seqDeep == 0)return;

      	// Content length is everything written after the tag and the one placeholder byte; e.g. a
      	// tag at offset 10 with pOut at 215 gives 215-10-2 = 203.
      	int len = getSize() - seqLst[seqDeep] - 2;
		// Replaces the placeholder; for 203 the length becomes 81 CB, so the content is shifted
		// one byte to the right.
		correctLength(seqLst[seqDeep], len);
    	seqDeep--;
    }

	/// <summary>
	/// конец неопределенной последовательности (DER.SequenceEndStop)
	/// </summary>
    public void SpecificStop(){
		if(seqDeep == 0)return;

		enlarge(0);

		// Re-marks the length byte as indefinite by walking pStart to it and straight back, so
		// pStart is at 0 again before the next getSize.
		pStart.Next( seqLst[seqDeep] + 1 ).Current = 128;
		pStart.Prev( seqLst[seqDeep] + 1 );

		// Two zero bytes form the end-of-contents marker that closes an indefinite-length value.
		pOut.Current = 0; pOut.Next();
		pOut.Current = 0; pOut.Next();
    	seqDeep--;

    }

	/// <summary>
	/// начало SEQUENCE
	/// </summary>
	public void SeqBegin(){
        SpecificBegin((byte)(PkcsTag.DER_SEQUENCE));
    }
	public void SeqEnd(){
        SpecificEnd();
    }
	public void SeqStop(){
        SpecificStop();
    }

	/// <summary>
	/// Begin, End для SET
	/// </summary>
	public void SetBegin(){
        SpecificBegin((byte)(PkcsTag.DER_SET));
    }
	public void SetEnd(){
        SpecificEnd();
    }


// ---------------------------------------
	public void OctetBegin(){

        SpecificBegin((byte)(PkcsTag.DER_OCTETSTRING));
    }
	 
	public void OctetEnd(){
        SpecificEnd();
    }
// ---------------------------------------
	public void BitstringBegin(){

        SpecificBegin((byte)(PkcsTag.DER_BITSTRING));
      	// The first content byte of a BIT STRING counts unused bits; it is written as 0 and is
      	// included in the length that SpecificEnd later computes.
      	pOut.Current = 0; pOut.Next();   // no unusedbits, tmp
    }

	public void BitstringEnd(){
        SpecificEnd();
    }


	// первые четыре байта - на основе штатного преобразования в INT (LSB)
	public void addInteger(int i){
        // Splits i into four bytes, least significant first, so the two's-complement sign bit sits
        // in bb[3].
        byte[] bb = new byte[4];
        bb[0] = (byte)(i);
        bb[1] = (byte)(i >> 8);
        bb[2] = (byte)(i >> 16);
        bb[3] = (byte)(i >> 24);
        // Example: 128 gives 80 00 00 00, which trims to 02 02 00 80; -1 gives FF FF FF FF, which
        // trims to 02 01 FF.
        addSignedBigintLSB(bb, 4);
    }


	public void addOctets(byte[] octets){
        addSpecific((byte)PkcsTag.DER_OCTETSTRING, octets);
    }

	public void addOctetsReverse(byte[] octets){
        // Reverses a clone, so the caller's array keeps its order.
        byte[] bb = (byte[])octets.Clone();
        Array.Reverse(bb);
        addSpecific((byte)PkcsTag.DER_OCTETSTRING, bb);
    }
 
	public void addBitstring(byte[] octets, int size, int unusedBits){
        enlarge(size);

        pOut.Current = (byte)(PkcsTag.DER_BITSTRING); pOut.Next();
        // The length also counts the unused-bits byte, hence size+1.
        addLength(size+1);
        pOut.Current = (byte)unusedBits;
        pOut.Next();
        pOut.UpdateData(octets, size);
		pOut.Next(size);
    }

	public void addBitstringReverse(byte[] octets, int size, int unusedBits){
        enlarge(size);

        pOut.Current = (byte)(PkcsTag.DER_BITSTRING); pOut.Next();
        addLength(size+1);
        pOut.Current = (byte)unusedBits;
        pOut.Next();

        // Writes octets from last to first, so a little-endian buffer comes out most significant
        // byte first.
        for(int i=size-1; i >= 0; i--){
            pOut.Current = octets[i];
            pOut.Next();
        }
    }

	public void addBigintLSB(byte[] bigint){
        int size = bigint.Length;

        enlarge(size);

        pOut.Current = (byte)(PkcsTag.DER_INTEGER); pOut.Next();
        
        // Drops zero high-order bytes from the end of the little-endian array but keeps at least
        // one byte, so 0 encodes as 02 01 00.
        for(; size > 1 && bigint[size-1] == 0; size--);

        // The value is treated as unsigned: if its top byte has bit 7 set, a 00 byte is prepended
        // so it does not read as negative; e.g. {0x80} encodes as 02 02 00 80.
        int t = (bigint[size-1] >> 7) & 1;

        addLength(t + size);

        if(t != 0){
            pOut.Current = 0; pOut.Next();
        }

        for(int i=size-1; i >= 0; i--){
            pOut.Current = bigint[i];
            pOut.Next();
        }

    }

	public void addBigintMSB(byte[] bigint){
		Pointer bi = new Pointer(bigint);
        int size = bigint.Length;
        enlarge(size);

        pOut.Current = (byte)(PkcsTag.DER_INTEGER); pOut.Next();
        
        // Skips leading zero bytes while keeping at least one; bi then points at the first
        // significant byte, and size counts the bytes left.
        for(; size > 1 && bi.Current == 0; size--)bi.Next();

		// An empty input leaves t at 1 and size at 0, so the output is 02 01 00.
		int t=1;
		if(size > 0)
	        t = (bi.Current >> 7) & 1;

        addLength(t + size);

        if(t != 0){
            pOut.Current = 0; pOut.Next();
        }

        for(int i=0; i < size; i++){
            pOut.Current = bi.Get(i);
            pOut.Next();
        }   }


    /// <summary>
	/// Запись специфических данных по размеру
	/// <param name="tag">Тэг</param> <param name="str">Строка октетов для записи</param> <param name="size">Размер</param>
	/// </summary>
	public void addSpecific(byte tag, string str){
		byte[] oct = Encoding.UTF8.GetBytes(str);
      	addSpecific(tag, oct);
    }

    public void addSpecific(byte tag, byte[] octets){
        int size = 0;
        // A null array is written as a tag with zero length, because UpdateData returns early when
        // size is 0.
        if(octets != null)
            size = octets.Length;
        addSpecific(tag, octets, size);
    }

    public void addSpecific(byte tag, byte[] octets, int size){
        enlarge(size);

        pOut.Current = tag;  pOut.Next();
        addLength(size);
        pOut.UpdateData(octets,size);
        pOut.Next(size);
    }

    public void addOid(string oid){
		// OID всегда должен быть в строгом формате (наш), так что при отсутствии

		enlarge(64);
        // The tag's offset is remembered so that correctLength can find the placeholder length
        // byte right after it.
        int ofs = getSize();
        pOut.Current = (byte)0x06; pOut.Next();
        pOut.Current = (byte)0x00; pOut.Next();

        // Encodes the arcs through a separate cursor at the content position, so pOut itself is
        // moved only by the returned length.
        int len = oidstr2Octets(oid, pOut.ClonePos(0));
        
		pOut.Next(len);
        // Same rewrite as in SpecificEnd: a length above 127 shifts the content to the right.
        correctLength(ofs, len);	
    }

	/// <summary>
	/// Кодирует строку с UTC-временем  (YYMMDDHHMMSSZ)
	/// </summary>
	/// <param name="utc">Время utc в соответствующем формате</param>
	public void addTime(DateTime utc){

		// assert in YYMMDDHHMMSSZ

        Pointer pu = new Pointer(new byte[0]);
		
		// Builds YYYYMMDDHHMMSSZ from the fields of utc as given, with no time-zone conversion;
		// the four-digit year makes it 15 bytes.
		pu.Add( System.Text.Encoding.UTF8.GetBytes(utc.Year.ToString("0000")));
		pu.Add( System.Text.Encoding.UTF8.GetBytes(utc.Month.ToString("00")));
		pu.Add( System.Text.Encoding.UTF8.GetBytes(utc.Day.ToString("00")));
		pu.Add( System.Text.Encoding.UTF8.GetBytes(utc.Hour.ToString("00")));
		pu.Add( System.Text.Encoding.UTF8.GetBytes(utc.Minute.ToString("00")));
		pu.Add( System.Text.Encoding.UTF8.GetBytes(utc.Second.ToString("00")));
		pu.Add( System.Text.Encoding.UTF8.GetBytes("Z"));

        // Years outside 1950–2049 use GeneralizedTime with all 15 bytes; the others use UTCTime,
        // where pu.Next(2) skips the century and leaves 13 bytes, YYMMDDHHMMSSZ.
        if(utc.Year > 2049 || utc.Year < 1950){
            addSpecific((byte)PkcsTag.DER_GeneralizedTime, pu.Copy(15));
            return;
		} else
			addSpecific((byte)PkcsTag.DER_UTCTime, pu.Next(2).Copy(13));

    }

	/// <summary>
    /// Добавляет в буфер готовый DER-закодированный объект
	/// </summary>
    /// <param name="encoded">массив octets, добавляемый в контейнер</param>
    public void addObject(byte[] encoded){
        int size = 0;
        if(encoded != null)
      	    size = encoded.Length;

		// Writes pre-encoded bytes verbatim, with no tag or length added; a null array adds
		// nothing.
		enlarge(size);
	    
        pOut.UpdateData(encoded, size);
		pOut.Next(size);
	}

    public void addObject(byte[] encoded, int size){

		enlarge(size);
	    
        pOut.UpdateData(encoded, size);
		pOut.Next(size);
	}


    public void addObjectImplicit(byte tag, byte[] blob){

        int size = blob.Length;
        enlarge(size);

        // The blob is copied as is, and then only its first byte is replaced by tag, so blob must
        // already be a complete encoding whose tag is overridden.
        pOut.UpdateData(blob, size);
        pOut.Current = tag;
        pOut.Next(size);
    }

    public void addDerParams(byte[] derEncoded){
        // The object's total size comes from its own tag and length, so trailing bytes in
        // derEncoded are ignored; a size of 0 or less writes nothing.
        int objSize = Ddec.DerGetTotalSize(derEncoded);
        if(objSize > 0)
            addObject(derEncoded, objSize);
    }

	/// <summary>
	/// записывает ASN BOOLEAN
	/// </summary>
	/// <param name="b">булево</param>
    public void addBool(bool b){
        enlarge(1);

        pOut.Current = (byte)(PkcsTag.BERTAG_TYPE_BOOLEAN);
        pOut.Next();
      	pOut.Current = 1; pOut.Next();
        pOut.Current = (byte)(b ? 0xFF : 0x00); pOut.Next();


    }

	/// <summary>
	/// осуществляет запись ASN NULL
	/// </summary>
    public void addNull(){
        enlarge(0);

        pOut.Current = (byte)(PkcsTag.DER_NULL); pOut.Next();
      	pOut.Current = (byte)(0); pOut.Next();
    }

    /*
	 * Кодирует целое со знаком (LSB) в минимальной форме,
	 * отбрасывая лишние старшие байты 0x00 или 0xFF
	 */
	private void addSignedBigintLSB(byte[] bigint, int size){
        byte[] bb = bigint;

		// быстрая коррекция размера массива
		enlarge(size);

        pOut.Current = (byte)(PkcsTag.DER_INTEGER); pOut.Next();

        // Positive values drop 00 high bytes only while the next byte has bit 7 clear, so the
        // value stays positive.
        if((bb[size-1] & 0x80) == 0){
            while(size > 1 && bb[size-1] == 0)
                if((bb[size-2] & 0x80) != 0)
                    break;
                else size--;
        } else {
            // Negative values drop FF high bytes only while the next byte still has bit 7 set, so
            // the value stays negative.
            while(size > 1 && bb[size-1] == (byte)0xFF && ((bb[size-2] & 0x80) != 0))
                 size--;
        }

        addLength(size);

        for(int i=size-1; i >= 0; i--){
            pOut.Current = bb[i];
            pOut.Next();
        }

    }  // addSignedBigintLSB


// ============================================ методы корректировки размеров ===========================================

    /*
	 * Увеличивает размеры массива, который выделяется для кодирования
	 * сохраняет позиции указателей, если по случаю вызываенется в середине
	 * шквала кодирования
	 */
	private void enlarge(int addSize){
        int newSz;
        int oldSz = getSize();

        // изменение размера контейнера на базе рассчитанной стратегии

        if((oldSz + addSize + 30) < boxSize) // пока еще помещается
            return;

        // Growth step is the old capacity plus the request plus 2048; e.g. a capacity of 768 with
        // a 1000-byte request becomes 3816.
        newSz = boxSize+addSize+2*1024;  	// шагаем достаточно большими блоками


        byte[] tmp = boxPtr._data;
        // Array.Resize copies the bytes into a new array, so each Pointer over the old array must
        // be recreated; pOut is placed back at the same offset.
        Array.Resize(ref tmp, newSz);
        boxPtr = new Pointer(tmp);

        boxSize = newSz;

        pStart = boxPtr.ClonePos(0);	// to null
        pOut = boxPtr.ClonePos(oldSz);
  
    }

    /// <summary>
    /// Writes a DER length at pOut and returns its byte count: short form up to 127, otherwise
    /// 0x81–0x84 followed by that many big-endian bytes; e.g. 300 gives 82 01 2C and returns 3.
    /// </summary>
    private int addLength(int n){

        if(n <= 0x7F){
            pOut.Current = (byte)n;
            pOut.Next();
            return 1;
        } else if(n <= 255){
            pOut.Current = 0x81; pOut.Next();           // two-byte
            pOut.Current = (byte)n; pOut.Next();
            return 2;
        } else if(n <= 65535){
      	    pOut.Current = 0x82; pOut.Next();
      	    pOut.Current = (byte)(n>>8); pOut.Next();
            pOut.Current = (byte)(n&0xff); pOut.Next();
            return 3;            
        } else if(n <= 0x00FFFFFF){
            pOut.Current = 0x83; pOut.Next();
            pOut.Current = (byte)(n>>16); pOut.Next();
      	    pOut.Current = (byte)(n>>8); pOut.Next();
            pOut.Current = (byte)(n&0xff); pOut.Next();
            return 4;            
        } else {
            pOut.Current = 0x84; pOut.Next();
            pOut.Current = (byte)(n>>24); pOut.Next();
            pOut.Current = (byte)(n>>16); pOut.Next();
      	    pOut.Current = (byte)(n>>8); pOut.Next();
            pOut.Current = (byte)(n&0xff); pOut.Next();
            return 5;
        }
    } //  addLength

    private int correctLength(int ValOfs, int NewSz){

		// левая работа с курсорами
        Pointer buffer = new Pointer(new byte[5]);
        // pOut is swapped to a 5-byte scratch buffer, so addLength can build the length there
        // without touching the output.
        Pointer save = pOut;
        pOut = buffer.ClonePos(0);

		int newSize = addLength(NewSz);
		
		// Extra bytes needed beyond the one placeholder byte: 0 for the short form, up to 4 for
		// the long form.
		int oldSize = newSize - 1;
		
		pOut = save;
		
		// ValOfs is the tag offset, so +2 is the first content byte.
		Pointer pOldData = pStart.ClonePos(ValOfs+2);
	    Pointer pNewData = pOldData.ClonePos(oldSize);

        // сдвигаем данные - если новых байт нужно больше, чем изначально выделено в кодировке
        if(oldSize != 0){
            pOut.Next(oldSize);
            // Moves NewSz content bytes right by oldSize; Pointer.UpdateData copies through a
            // temporary array, so the overlapping move keeps the bytes intact.
            pNewData.UpdateData(pOldData, NewSz);
        }

        // записываем размер
        pOldData.Prev().UpdateData(buffer, newSize);
        pOldData.Next();
        return newSize;
    }


	/*
	 * Кодирует строку в OID-октеты
	 */
	private int oidstr2Octets(string ss, Pointer pData){
       
		int start = pData._pos;
       // Parsing starts at index 2 because the first arc is read as the single digit at index 0,
       // and index 1 is its dot.
       int b = 2;
       int a = ss[0] - 48;	// единичная
       int num = 0;
       
       while(b != ss.Length){

            while(b != ss.Length && ss[b] != '.'){
                num = num*10 + (ss[b] - 48);
                b++;
            }

            if(b != ss.Length && ss[b] == '.')
                b++;

            // Emits the upper 7-bit groups, most significant first, each with bit 7 set; groups
            // where the shifted value is zero are skipped.
            for(int i = 4; i >= 1; i--){
                if((num >> (i*7)) != 0){
                    pData.Current = (byte)((((num >> (i*7)) & 0x7F) | 0x80));
                    pData.Next();
                }
            }

            // Only on the first pass does a hold the first arc, folded in as first*40 + second;
            // e.g. 1.2.840 yields 2A 86 48.
            if(a >= 0)num += a * 40;

            pData.Current = (byte)( (num & 0x7F) );
            pData.Next();

            num = 0;
            // A negative a turns the folding off for the remaining arcs.
            a = -1;	// special mark
       }

       return pData._pos - start;
    }


  }


   /// <summary>
   /// Cursor over a byte array: a position plus the array it indexes, with no bounds checks of its
   /// own; several Pointers may share one array.
   /// </summary>
   public class Pointer {
   	private byte[] data;
   	private int pos;

	public Pointer(byte[] data){
        this.data = data;
    }

	public Pointer(byte[] data, int pos){
        this.data = data;
        this.pos = pos;
    }

	public int _pos{
        get{ return pos; }
    }
    
	public void SetPosition(int position){
        pos = position;
    }

	internal byte[] _data{
        get{ return data; }
    }

	/// <summary>
	/// A size above 0 returns a fresh copy taken from the current position, -1 returns the
	/// underlying array itself, and any other value returns null.
	/// </summary>
	public byte[] Copy(int size){
        if(size > 0){
            byte[] ret = new byte[size];
            Array.Copy(data, pos, ret, 0, size);
            return ret;
        } else if(size == -1){
            return data;
        } else
            return null;
    }

	public void CopyTo(byte[] outBuf, int ofs, int size){
        Array.Copy(data, pos, outBuf, ofs, size);
    }

	public void Add(byte[] bb){
        // Appends bb after the current end and leaves the position unchanged; Resize gives only
        // this Pointer the new array, so other Pointers over the old one do not see the added
        // bytes.
        Array.Resize(ref data, data.Length + bb.Length);
        Array.Copy(bb, 0, data, this.data.Length - bb.Length, bb.Length);
    }

   	public void UpdateData(Pointer updateData, int size){
		// Copies through a new array made by Copy, so the source and destination may overlap.
		Array.Copy(updateData.Copy(size), 0, data, pos, size);
    }
    
	public void UpdateData(byte[] updateData, int size){
		if(size == 0)return;
		Array.Copy(updateData, 0, data, pos, size);
    }
    
	public byte Get(int i){
         return data[pos+i];
    }

	public byte Current{
        get { return data[pos]; }
        set { data[pos] = value; }
        
    }

	public Pointer Next(){
        pos++;
        return this;
    }
 
	public Pointer Next(int count){
        pos+=count;
        return this;
    }
 
	public Pointer Prev(){
        pos--;
        return this;
    }

	public Pointer Prev(int count){
        pos-=count;
        return this;
    }

	/// <summary>
	/// Compares b with the bytes at the current position; returns false when either array is null
	/// or when fewer bytes remain than b holds.
	/// </summary>
	public bool CompareTo(byte[] b){
        if(data == null || b == null)return false;
        if( (data.Length - pos) < b.Length )return false;

        for(int i=0; i < b.Length; i++)
            if( data[pos+i] != b[i] )
                return false;

        return true;
    }

	public Pointer ClonePos(int addPosition){
        return new Pointer(data, this._pos + addPosition);
    }

	public bool isNULL{
        get{  return data == null;  }
    }

  }   // класс Pointer



}
