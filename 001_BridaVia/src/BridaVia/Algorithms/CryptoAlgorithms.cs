/*
 * Wraps three block-cipher engines (Gost28147, Dstu7624 and Ecc4145 curve arithmetic) in the
 * factory's abstract algorithm types, so callers can encrypt content, verify signatures, wrap keys
 * and compute MACs without parsing parameters themselves. Content encryptors and the MAC parse IV
 * and S-box bytes out of tag-length parameter blobs, then transform buffers in place. Key wrapping
 * runs from certificate to curve and public point (initializeEccByCert, shared with the verifier),
 * then ephemeral key agreement, then a key-encryption key. That key either wraps the content key
 * directly or is handed to a SymmetricWrappingAlg from the factory. The three symmetric wrappers
 * all derive their key-encryption key through the shared deriveRfc5753 counter-hash routine.
 */
using System;
using System.Text;
using IxdeVio;

namespace BridaVia.Algorithms
{
  /// <summary>
  /// Encrypts and decrypts buffers in place with Gost28147; every variant reports an output size
  /// equal to the input size.
  /// </summary>
  internal class ContentEncryptionGost28147 : ContentEncryptionAlg
  {
    /// <summary>
    /// Values 1, 2 and 3 pick the M1, M2 or M3 transform and the matching OID; any other value
    /// makes encrypt and decrypt leave the data unchanged and getOid return null.
    /// </summary>
    private Int32 mode;
    /// <summary>
    /// Stays null when param supplied neither IV nor S-box; otherwise it is a copy of
    /// gostDefaultParams with the supplied IV spliced in at offset 4 and/or the S-box at offset 14.
    /// </summary>
    private Byte[] pParams;
    private Gost28147 h;
    /// <summary>
    /// Holds the first 32 bytes of keyOctets; getKeyOctets returns this same array, and the
    /// finalizer zeroes it.
    /// </summary>
    private Byte[] key = new Byte[32];
    /// <summary>
    /// Template shared with MacingGost28147: constructors clone it and overwrite its 8 bytes at
    /// offset 4 and 64 bytes at offset 14, and those 64 bytes at offset 14 also serve as the S-box
    /// when param supplies none.
    /// </summary>
    internal static byte[] gostDefaultParams =
    {
        0x30, 0x4c, 0x04, 0x08, 0, 0, 0, 0, 0, 0, 0, 0,
        0x04, 0x40, 0xa9, 0xd6, 0xeb, 0x45, 0xf1, 0x3c,
        0x70, 0x82, 0x80, 0xc4, 0x96, 0x7b, 0x23, 0x1f,
        0x5e, 0xad, 0xf6, 0x58, 0xeb, 0xa4, 0xc0, 0x37,
        0x29, 0x1d, 0x38, 0xd9, 0x6b, 0xf0, 0x25, 0xca,
        0x4e, 0x17, 0xf8, 0xe9, 0x72, 0x0d, 0xc6, 0x15,
        0xb4, 0x3a, 0x28, 0x97, 0x5f, 0x0b, 0xc1, 0xde,
        0xa3, 0x64, 0x38, 0xb5, 0x64, 0xea, 0x2c, 0x17,
        0x9f, 0xd0, 0x12, 0x3e, 0x6d, 0xb8, 0xfa, 0xc5, 0x79, 0x04
    };

    public ContentEncryptionGost28147(
                Int32 mode,
                Byte[] param,
                Byte[] keyOctets)
    {
      this.mode = mode;
      this.pParams = null;
      // Start offsets of the 8-byte IV and the 64-byte S-box inside param; 0 means not found,
      // which works as a marker because no accepted layout places either value at offset 0.
      Int32 offs4of = 0;
      Int32 offs14of = 0;
      /* Определим, какие параметры в каком виде передаются:
        IV только                                в виде: 0x04 1 0x08 + IVlen[8]
        SBox только   (это важно!)               в виде: 0x04 1 0x40 + SBox[64]
        IV, SBox                                 в виде: 0x30 L+x 0x04 1 0x08 + IVlen[8] 0x04 1 0x40 + SBox[64]
      */
      if (param != null && param.Length >= 2)
      {
        // A bare OCTET STRING holds exactly one value, chosen by its length byte (8 for an IV, 64
        // for an S-box), and the Length checks ensure all of it lies inside param.
        if (param[0] == (Byte)Ddec.InverserTag.TAG_OCTETSTRING)
        {
          if (param[1] == 8 && param.Length >= 10)
          {
            offs4of = 2;
          }
          if (param[1] == 64 && param.Length >= 66)
          {
            offs14of = 2;
          }
        }
        // param[3] is the length byte of the first element inside the SEQUENCE. Example: a 78-byte
        // param with bytes 0x30, 76, 0x04, 8 gives offs4of = 4, and if byte 13 (the second
        // element's length, after its tag at byte 12) is 64, the S-box starts at 14.
        if (param[0] == (Byte)Ddec.InverserTag.TAG_SEQUENCE && param[1] >= 10 && param.Length >= 4)
        {
          if (param[3] == 64 && param.Length >= 68)
          {
            offs14of = 4;
          }
          if (param[3] == 8 && param.Length >= 12)
          {
            offs4of = 4;
            // A second S-box element is only looked for after an 8-byte IV and only when the
            // SEQUENCE claims at least 76 content bytes; a shorter IV-only sequence keeps the
            // default S-box.
            if (param[1] >= 76 && param.Length >= 78) //CP3 vs cp4 workaround
            {
              if (param[13] == 64)
              {
                offs14of = 14;
              }
            }
          }
        }
      }
      // When an S-box was found it is spliced in first and the IV, if any, second; when only an IV
      // was found, only the IV slot of the copied template changes.
      if (offs14of != 0)
      {
        pParams = (Byte[])gostDefaultParams.Clone();
        Array.Copy(param, offs14of, pParams, 14, 64);
        if (offs4of != 0)
        {
          Array.Copy(param, offs4of, pParams, 4, 8);
        }
      }
      else
      {
        if (offs4of != 0)
        {
          pParams = (Byte[])gostDefaultParams.Clone();
          Array.Copy(param, offs4of, pParams, 4, 8);
        }
      }
      // Either the parsed S-box or the 64 template bytes from offset 14 feed the engine, so a
      // missing or unrecognised param falls back to the defaults.
      Byte[] sBox = new Byte[64];
      if (offs14of != 0)
      {
        Array.Copy(param, offs14of, sBox, 0, 64);
      }
      else
      {
        Array.Copy(gostDefaultParams, 14, sBox, 0, 64);
      }
      // keyOctets must hold at least 32 bytes or Array.Copy throws; any bytes after the 32nd are
      // ignored.
      Array.Copy(keyOctets, key, 32);
      h = new Gost28147(sBox, key, true);
      // Sync is set only when an IV was parsed; with no IV this constructor sets none.
      if (offs4of != 0)
      {
        Byte[] sBox2 = new Byte[8];
        Array.Copy(param, offs4of, sBox2, 0, 8);
        h.SetSync(sBox2);
      }
    }
    /// <summary>
    /// Zeroes the key copy when the object is collected; it cannot clear anything the engine holds.
    /// </summary>
    ~ContentEncryptionGost28147()
    {
      Array.Clear(key, 0, 32);
    }

    /// <summary>
    /// Returns one of three fixed OIDs keyed by mode, or null for any other mode.
    /// </summary>
    public override String getOid()
    {
      if (this.mode == 3)
      {
        return "1.2.804.2.1.1.1.1.1.1.3";
      }
      if (this.mode == 2)
      {
        return "1.2.804.2.1.1.1.1.1.1.2";
      }
      if (this.mode == 1)
      {
        return "1.2.804.2.1.1.1.1.1.1.1";
      }
      return null;
    }

    public override Byte[] getParams()
    {
      return this.pParams;
    }

    public override Byte[] getKeyOctets()
    {
      return this.key;
    }

    public override Int32 getKeySize()
    {
      return 32;
    }

    /// <summary>
    /// Transforms data[dataPos .. dataPos+dataSize) in place; there is no padding, so outSize is
    /// always dataSize.
    /// </summary>
    public override void encrypt(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      outSize = dataSize;
      switch(this.mode)
      {
        case 1: // CDMCP_CEA_GOST28147_ECB
          this.h.M1Enc(data, dataPos, dataSize);
          break;
        case 2: // CDMCP_CEA_GOST28147_CNT
          this.h.M2Enc(data, dataPos, dataSize);
          break;
        case 3: // CDMCP_CEA_GOST28147_CFB
          this.h.M3Enc(data, dataPos, dataSize);
          break;
      }
    }

    /// <summary>
    /// No buffered state is flushed at the end, so the final call is the same as an ordinary call.
    /// </summary>
    public override void encryptFinal(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      this.encrypt(data, dataPos, dataSize, out outSize);
    }

    public override void decrypt(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      outSize = dataSize;
      switch(this.mode)
      {
        case 1: // CDMCP_CEA_GOST28147_ECB
          this.h.M1Dec(data, dataPos, dataSize);
          break;
        case 2: // CDMCP_CEA_GOST28147_CNT
          this.h.M2Dec(data, dataPos, dataSize);
          break;
        case 3: // CDMCP_CEA_GOST28147_CFB
          this.h.M3Dec(data, dataPos, dataSize);
          break;
      }
    }

    public override void decryptFinal(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      this.decrypt(data, dataPos, dataSize, out outSize);
    }

    /// <summary>
    /// Copies the input into outdata and transforms it there, leaving indata unchanged; outdata
    /// must have indataSize bytes free from outdataPos.
    /// </summary>
    public override Int32 encrypt(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      Array.Copy(indata, indataPos, outdata, outdataPos, indataSize);
      Int32 outSize;
      this.encrypt(outdata, outdataPos, indataSize, out outSize);
      return outSize;
    }

    public override Int32 encryptFinal(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      return this.encrypt(indata, indataPos, indataSize, outdata,
                        outdataPos);
    }

    public override Int32 decrypt(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      Array.Copy(indata, indataPos, outdata, outdataPos, indataSize);
      Int32 outSize;
      this.decrypt(outdata, outdataPos, indataSize, out outSize);
      return outSize;
    }

    public override Int32 decryptFinal(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      return this.decrypt(indata, indataPos, indataSize, outdata,
                        outdataPos);
    }
  }

  /// <summary>
  /// Dstu7624 content cipher; the block and key sizes come from the constructor, and the in-place
  /// API mirrors the Gost28147 wrapper above, with padding handled only in mode 5.
  /// </summary>
  internal class ContentEncryptionDstu7624 : ContentEncryptionAlg
  {
    private Int32 mode;
    /// <summary>
    /// IV of exactly one block (blkLen / 8 bytes), zero-filled where param supplies fewer bytes.
    /// </summary>
    private Byte[] sync;
    private Byte[] key;
    private Dstu7624 h;

    /// <summary>
    /// blkLen and keyLen are in bits; both are divided by 8 to size the sync and key arrays.
    /// </summary>
    public ContentEncryptionDstu7624(Int32 blkLen,
                Int32 mode,
                Byte[] param,
                Byte[] keyOctets,
                Int32 keyLen)
    {
      /* CDMCP_CEA_DSTU7624_ECB = 1          - Electronic Codebook
       * CDMCP_CEA_DSTU7624_CTR = 2          - Counter Mode
       * CDMCP_CEA_DSTU7624_CFB = 3          - Cipher Feedback Mode
       * CDMCP_CEA_DSTU7624_CBCPAD = 5       - Cipher Block Cipher Mode with Padding
       * CDMCP_CEA_DSTU7624_OFB = 6          - Output Feedback Mode
       */

      this.mode = mode;
      
      /* sync obtaining */
      this.sync = new Byte[blkLen / 8];
      // Both accepted forms copy at most one block and at most the bytes actually present, so a
      // short or oversized IV never overruns either array.
      if (param != null && param.Length >= 2)
      {
        if (param[0] == (Byte)Ddec.InverserTag.TAG_OCTETSTRING)
        { //simple encoded IV
          // Only short-form lengths are read; the mask drops the long-form flag bit. Example:
          // blkLen 128 gives a 16-byte sync; a param of 0x04, 8 and 8 bytes fills the first 8
          // bytes and leaves the rest zero.
          Int32 copySize = param[1] & 0x7F;
          if (copySize > this.sync.Length)
          {
            copySize = this.sync.Length;
          }
          if (copySize > param.Length - 2)
          {
            copySize = param.Length - 2;
          }
          Array.Copy(param, 2, this.sync, 0, copySize);
        }
        // Same copy with the OCTET STRING nested one level deeper, so the IV starts at offset 4; a
        // param can only start with one of the two tags, so at most one branch copies.
        if (param.Length >= 4
            && param[0] == (Byte)Ddec.InverserTag.TAG_SEQUENCE
            && param[2] == (Byte)Ddec.InverserTag.TAG_OCTETSTRING)
        { //sync wrapped into sequence (compatibility with RFC2630)
          Int32 copySize = param[3] & 0x7F;
          if (copySize > this.sync.Length)
          {
            copySize = this.sync.Length;
          }
          if (copySize > param.Length - 4)
          {
            copySize = param.Length - 4;
          }
          Array.Copy(param, 4, this.sync, 0, copySize);
        }
      }

      /* key obtaining */
      this.key = new Byte[keyLen / 8];
      // keyOctets must hold keyLen / 8 bytes or Array.Copy throws.
      Array.Copy(keyOctets, 0, this.key, 0, keyLen / 8);

      /* create crypto engine */
      this.h = new Dstu7624(blkLen, keyLen, this.key);
      // The IV is applied once at construction; later calls continue from whatever chaining state
      // the engine keeps.
      this.h.SetIV(this.sync, 0);
    }
    /// <summary>
    /// Zeroes the key copy and calls Cleanup on the engine.
    /// </summary>
    ~ContentEncryptionDstu7624()
    {
      Array.Clear(this.key, 0, this.key.Length);
      this.h.Cleanup();
    }

    /// <summary>
    /// Fills the two placeholder characters of the template at indexes 22 and 24 with single
    /// digits: the mode and a key-size code.
    /// </summary>
    public override String getOid()
    {
      StringBuilder oid = new StringBuilder("1.2.804.2.1.1.1.1.1.3.m.k");
      // Key code is key bytes / 32 + 1, plus 2 when key and block sizes differ. Example: 16-byte
      // key and 16-byte block give 1; 32-byte key and 16-byte block give 2 + 2 = 4, so mode 2
      // yields the OID ending in ".2.4".
      Int32 xObjKeyLen = this.key.Length / 32 + 1;
      if (this.key.Length != this.sync.Length)
      {
        xObjKeyLen += 2;
      }
      oid[22] = (Char)('0' + this.mode);
      oid[24] = (Char)('0' + xObjKeyLen);
      return oid.ToString();
    }

    /// <summary>
    /// Always emits SEQUENCE { OCTET STRING sync } with one-byte lengths. Example: a 32-byte sync
    /// gives 0x30, 34, 0x04, 32 followed by the sync, 36 bytes in all.
    /// </summary>
    public override Byte[] getParams()
    {
      /* pack sync into der */
      Byte[] param = new Byte[(4+this.sync.Length)];
      param[0] = (Byte)Ddec.InverserTag.TAG_SEQUENCE;
      param[1] = (Byte)(2+this.sync.Length);
      param[2] = (Byte)Ddec.InverserTag.TAG_OCTETSTRING;
      param[3] = (Byte)this.sync.Length;
      Array.Copy(sync, 0, param, 4, this.sync.Length);
      /* return params */
      return param;
    }

    public override Byte[] getKeyOctets()
    {
      return this.key;
    }

    public override Int32 getKeySize()
    {
      return this.key.Length;
    }

    public override void encrypt(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      // Every mode except ECB and mode 5 keeps this value: those modes produce exactly as many
      // bytes as they consume.
      outSize = dataSize; //default value (will overwritten if needed)
      switch (this.mode)
      {
        case 1: // CDMCP_CEA_DSTU7624_ECB
          this.h.EncryptECB(data, dataPos, dataSize);
          // Rounds dataSize down to a multiple of the engine's block size (a power of two); with a
          // block size of 16, 37 becomes 37 & -16 = 32.
          outSize = dataSize & (-(Int32) this.h.GetBlockSize()); /* harmless */
          break;
        case 2: // CDMCP_CEA_DSTU7624_CTR
          this.h.EncryptCTR(data, dataPos, dataSize);
          break;
        case 3: // CDMCP_CEA_DSTU7624_CFB
          this.h.EncryptCFB(data, dataPos, dataSize);
          break;
        case 5: // CDMCP_CEA_DSTU7624_CBCPAD
          // Non-final call: the engine may hold back a partial block, so the byte count written
          // comes from GetUnpaddedCount rather than dataSize.
          this.h.EncryptCBCPAD(data, dataPos, dataSize, data, dataPos, false);
          outSize = this.h.GetUnpaddedCount();
          break;
        case 6: // CDMCP_CEA_DSTU7624_OFB
          this.h.EncryptOFB(data, dataPos, dataSize);
          break;
        // Mode 4, and any mode not listed, leaves data unchanged while still reporting dataSize.
        case 4:
          break; /* not supported */
      }
    }

    /// <summary>
    /// Only mode 5 treats the final call differently, passing true so the engine pads or completes
    /// the last block.
    /// </summary>
    public override void encryptFinal(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      /* as all of encryption modes through blocks - use common approach */
      if (this.mode == 5)
      {
        this.h.EncryptCBCPAD(data, dataPos, dataSize, data, dataPos, true);
        outSize = this.h.GetUnpaddedCount();
      }
      else
      {
        this.encrypt(data, dataPos, dataSize, out outSize);
      }
    }

    /// <summary>
    /// Mirrors encrypt with the Decrypt* calls; in mode 5 the reported size comes from the engine.
    /// </summary>
    public override void decrypt(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      outSize = dataSize; //default value (will overwritten if needed)
      switch (this.mode)
      {
        case 1: // CDMCP_CEA_DSTU7624_ECB
          this.h.DecryptECB(data, dataPos, dataSize);
          outSize = dataSize & (-(Int32) this.h.GetBlockSize()); /* harmless */
          break;
        case 2: // CDMCP_CEA_DSTU7624_CTR
          this.h.DecryptCTR(data, dataPos, dataSize);
          break;
        case 3: // CDMCP_CEA_DSTU7624_CFB
          this.h.DecryptCFB(data, dataPos, dataSize);
          break;
        case 5: // CDMCP_CEA_DSTU7624_CBCPAD
          this.h.DecryptCBCPAD(data, dataPos, dataSize, data, dataPos, false);
          outSize = this.h.GetUnpaddedCount();
          break;
        case 6: // CDMCP_CEA_DSTU7624_OFB
          this.h.DecryptOFB(data, dataPos, dataSize);
          break;
        case 4:
          break; /* not supported */
      }
    }

    /// <summary>
    /// Only mode 5 treats the final call differently, passing true so the engine handles the last
    /// block and its padding.
    /// </summary>
    public override void decryptFinal(
                Byte[] data,
                Int32 dataPos,
                Int32 dataSize,
                out Int32 outSize)
    {
      /* as all of encryption modes through blocks - use common approach */
      if (this.mode == 5)
      {
        this.h.DecryptCBCPAD(data, dataPos, dataSize, data, dataPos, true);
        outSize = this.h.GetUnpaddedCount();
      }
      else
      {
        this.decrypt(data, dataPos, dataSize, out outSize);
      }
    }

    public override Int32 encrypt(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      Array.Copy(indata, indataPos, outdata, outdataPos, indataSize);
      Int32 outSize;
      this.encrypt(outdata, outdataPos, indataSize, out outSize);
      return outSize;
    }

    /// <summary>
    /// Unlike the Gost28147 class, the copying final variants here call the in-place final methods,
    /// so mode 5 padding is applied in outdata.
    /// </summary>
    public override Int32 encryptFinal(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      Array.Copy(indata, indataPos, outdata, outdataPos, indataSize);
      Int32 outSize;
      this.encryptFinal(outdata, outdataPos, indataSize, out outSize);
      return outSize;
    }

    public override Int32 decrypt(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      Array.Copy(indata, indataPos, outdata, outdataPos, indataSize);
      Int32 outSize;
      this.decrypt(outdata, outdataPos, indataSize, out outSize);
      return outSize;
    }

    public override Int32 decryptFinal(
                Byte[] indata,
                Int32 indataPos,
                Int32 indataSize,
                Byte[] outdata,
                Int32 outdataPos)
    {
      Array.Copy(indata, indataPos, outdata, outdataPos, indataSize);
      Int32 outSize;
      this.decryptFinal(outdata, outdataPos, indataSize, out outSize);
      return outSize;
    }
  }

  /// <summary>
  /// Verifies DSTU 4145 signatures: data is hashed through update, and verify checks the finished
  /// digest against the public point read from the certificate.
  /// </summary>
  internal class MessageVerifierDstu4145 : MessageVerifierAlg
  {
    private MessageDigestAlg digestAlg;
    private Ecc4145 ecc;
    private EcPoint keyQ;
    private Boolean initialized;

    /// <summary>
    /// Shared with KeyWrapDstu4145: sets up the curve from the certificate's algorithm OID and
    /// parameters, then decodes the public point. Returns false with keyQ null when either step
    /// fails; the path strings are passed to Ddec as they stand.
    /// </summary>
    internal static bool initializeEccByCert(Certificate cert, Ecc4145 ecc, out EcPoint keyQ)
    {
      keyQ = null;
      /* get public key algorithm, params and pointer to public key */
      String pubkAlgOid = cert.getPublicKeyAlgOid();
      Byte[] keyInfo = cert.getPublicKeyInfo();
      Byte[] pubkParams = Ddec.TryGetElementBuf(keyInfo, "SSds");
      // On failure the curve is left unusable, so callers must not touch ecc once this returns
      // false.
      if (!BridaVia.PrivateKeys.PrivateKeyDstuPkcs8.initializeEccByParams(pubkAlgOid, pubkParams, ecc))
      {
        return false; /* can't init curve */
      }
      
      /* obtain little/big endian flag for point */
      Boolean isBigEndian = false;
      // Only this one algorithm OID stores the point most-significant byte first; every other OID
      // is read least-significant byte first.
      if (pubkAlgOid.Equals("1.2.804.2.1.1.1.1.3.1.1.1.1"))
      {
        isBigEndian = true;
      }

      /* obtain point */
      Byte[] pubkData;
      // A nonzero result from DerGetElementBuf means the element was not found.
      if (Ddec.DerGetElementBuf(keyInfo, "SsG=Q", out pubkData) != 0)
      {
        return false; /* can't obtain encoded point */
      }
      // The encoded value is a single field element; ExpandPoint rebuilds the full point from it.
      UInt32[] keyQX;
      if (isBigEndian)
      {
        keyQX = ecc.fromByteArrayEl(pubkData);
      }
      else
      {
        keyQX = ecc.fromByteArrayLsbEl(pubkData);
      }
      keyQ = ecc.ExpandPoint(keyQX);

      return true; /* ok */
    }

    /// <summary>
    /// sigOid and sigParams are accepted but not read; a certificate that fails to parse leaves
    /// initialized false, so every later verify returns false.
    /// </summary>
    public MessageVerifierDstu4145(
                String       sigOid,
                Byte[]       sigParams,
                Certificate  cert,
                MessageDigestAlg digestAlg)
    {
      this.digestAlg = digestAlg;
      this.initialized = false;

      this.ecc = new Ecc4145();

      /* compute Q key point */
      if (!initializeEccByCert(cert, this.ecc, out keyQ))
      {
        return;
      }

      this.initialized = true;
    }

    public override void update(
                Byte[] data,
                Int32 ofs,
                Int32 len)
    {
      this.digestAlg.update(data, ofs, len);
    }

    public override void update(
                Byte[] data)
    {
      this.digestAlg.update(data, 0, data.Length);
    }

    /// <summary>
    /// Reads the digest once, so update calls must all come before verify, and a second verify sees
    /// whatever state getDigest left behind. Tries raw sizes first, then an OCTET STRING wrapper,
    /// then the whole buffer as a last guess.
    /// </summary>
    public override Boolean verify(
                Byte[] signature)
    {
      /* check class state */
      if (!this.initialized)
      {
        return false;
      }
      /* check signature length at all */
      if (signature.Length < 2)
      {
        return false;
      }
      /* finalize digest */
      Byte[] digest = this.digestAlg.getDigest();
      /* check signature size (none-encoded) */
      if (signature.Length <= this.ecc.SignSize)
      {
        // Anything no longer than the curve's raw signature size is checked directly and never
        // unwrapped.
        return this.ecc.Check(this.keyQ, digest, signature);
      }
      /* check signature size (DER-encoded) */
      Int32 skipDerBytes = 0;
      // Accepts only an OCTET STRING whose length field exactly matches the remaining bytes.
      // Example: a 66-byte raw signature wrapped as 0x04, 66 is 68 bytes, so 2 bytes are skipped;
      // a 200-byte value wrapped as 0x04, 0x81, 200 is 203 bytes, so 3 bytes are skipped.
      if (signature[0] == (Byte)Ddec.InverserTag.TAG_OCTETSTRING)
      {
        if (signature.Length <= (129))
        {
          if (signature[1] == (signature.Length - 2))
          {
            skipDerBytes = 2;
          }
        }
        else
        {
          if ((signature[1] & 0xFF) == 0x81
              && (signature[2] & 0xFF) == (signature.Length - 3))
          {
            skipDerBytes = 3;
          }
        }
      }
      // If the wrapper parses but the unwrapped check fails, signatures longer than twice the
      // curve's base size are rejected outright; shorter ones drop through to a final check of the
      // whole buffer.
      if (skipDerBytes > 0)
      {
        Byte[] xSig = new Byte[(signature.Length - skipDerBytes)];
        Array.Copy(signature, skipDerBytes, xSig, 0, (signature.Length - skipDerBytes));
        if (this.ecc.Check(this.keyQ, digest, xSig))
        {
          return true;
        }
        /* a DER-wrapped signature that fits the curve size is invalid once the unwrapped check fails */
        if (signature.Length > (this.ecc.BaseSize * 2))
        {
          /* invalid sign */
          return false;
        }
      }
      /* check signature size (guess - other sizes) */
      return this.ecc.Check(this.keyQ, digest, signature);
    }
  }

  /// <summary>
  /// Wraps a content key to a certificate's DSTU 4145 public key, using either the fixed
  /// key-transport scheme or an ephemeral key agreement feeding a factory-built symmetric wrapper.
  /// </summary>
  internal class KeyWrapDstu4145 : KeyWrapAlg
  {
    /// <summary>
    /// The low byte of schema selects the scheme (0 or 1); bit 0x0100 enables the shared-secret
    /// retry in wrapUaP112.
    /// </summary>
    private const Int32 kwmP112 = 0x00;
    private const Int32 kwmP112_COMP = 0x0100;
    private const Int32 kwmP112_NOCF = 0x0200;
    private const Int32 kwmAVTOR_KT = 0x01;
    /// <summary>
    /// getOid and getParams compare the whole value to kwmAVTOR_KT, while wrap switches on the low
    /// byte only.
    /// </summary>
    private Int32 schema;
    private String kdfOid;
    private Byte[] wrapPm;
    /// <summary>
    /// Passed to DeriveSharedSecret; 1 by default, 0 for three of the KDF OIDs below.
    /// </summary>
    private Int32 cfrMode;
    private Boolean formatMSB;
    /// <summary>
    /// When true and schema has the 0x0100 bit, wrapUaP112 retries key generation while the shared
    /// secret's first byte is zero.
    /// </summary>
    private Boolean n739bugMode;
    private Boolean initialized;
    private EcPoint keyQ;
    private CryptoAlgorithmFactory algs;
    private Ecc4145 ecc;
    private Byte[] wrappedKey;
    private Byte[] ephKey;

    // Таблица замен (для ГОСТ-систем шифрования)
    private Byte[] certSBox = new Byte[64];
    // Таблица замен по умолчанию (для ГОСТ-систем шифрования)
    private static Byte[] gostDefaultSBox =
    {
        0xa9, 0xd6, 0xeb, 0x45,
        0xf1, 0x3c, 0x70, 0x82,
        0x80, 0xc4, 0x96, 0x7b,
        0x23, 0x1f, 0x5e, 0xad,
        0xf6, 0x58, 0xeb, 0xa4,
        0xc0, 0x37, 0x29, 0x1d,
        0x38, 0xd9, 0x6b, 0xf0,
        0x25, 0xca, 0x4e, 0x17,
        0xf8, 0xe9, 0x72, 0x0d,
        0xc6, 0x15, 0xb4, 0x3a,
        0x28, 0x97, 0x5f, 0x0b,
        0xc1, 0xde, 0xa3, 0x64,
        0x38, 0xb5, 0x64, 0xea,
        0x2c, 0x17, 0x9f, 0xd0,
        0x12, 0x3e, 0x6d, 0xb8,
        0xfa, 0xc5, 0x79, 0x04
    };

    public KeyWrapDstu4145(
                Int32        schema,
                String       kdfOid,
                Byte[]       wrapParam,
                Certificate  cert,
                CryptoAlgorithmFactory algs)

    {
      this.algs = algs;
      this.schema = schema;
      this.kdfOid = kdfOid;
      this.wrapPm = wrapParam;

      // Each OID check is independent; an OID matching none of them keeps cfrMode 1 and
      // n739bugMode false.
      this.cfrMode = 1;
      this.n739bugMode = false;
      if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.4"))
      {
        this.n739bugMode = true;
      }
      if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.5"))
      {
        this.cfrMode = 0;
        this.n739bugMode = true;
      }
      if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.8"))
      {
        this.cfrMode = 0;
      }
      if (kdfOid.Equals("1.2.804.2.1.1.1.1.3.7.6"))
      {
        this.cfrMode = 0;
      }

      this.initialized = false;
      // The curve gets the factory's random source so GeneratePrivateKey can create ephemeral
      // keys.
      this.ecc = new Ecc4145(this.algs.getRandomNumberAlg(false, 0, null));
      if (!MessageVerifierDstu4145.initializeEccByCert(cert, this.ecc, out keyQ))
      { // invalid public key or params
        return;
      }
      // Same OID test as the point decoding in initializeEccByCert: it decides whether ephemeral
      // keys are written most-significant byte first.
      this.formatMSB = cert.getPublicKeyAlgOid().Equals("1.2.804.2.1.1.1.1.3.1.1.1.1");
      Byte[] sBoxBin;
      {
        Byte[] pubkAlgParams = cert.getPublicKeyAlgParams();
        // A nonzero result means the parameters carry no S-box, and the fixed default table is
        // used.
        if (Ddec.DerGetElementBuf(pubkAlgParams, "SxQ", out sBoxBin) != 0)
        { // no sbox in params - use default
          Array.Copy(gostDefaultSBox, this.certSBox, 64);
        }
        else
        {
          if (sBoxBin.Length == 64)
          { // binary
            Array.Copy(sBoxBin, this.certSBox, 64);
          }
          else if (sBoxBin.Length >= 128)
          { // hex-unpacking (for 7624)
            // Each pair of bytes is read as two nibble values. Example: bytes 0x03, 0x0C become 16
            // * 3 + 12 = 0x3C; only the first 128 bytes are used.
            for (Int32 x = 0; x < 64; x++)
            {
              this.certSBox[x] = (Byte) (16*sBoxBin[x*2] + sBoxBin[x*2+1]);
            }
          }
          else
          { // invalid sbox in params
            // Any other S-box length leaves initialized false, so wrap always returns false.
            return;
          }
        }
      }
      this.initialized = true;
    }

    /// <summary>
    /// The key-transport scheme reports its own fixed OID; the agreement scheme reports the KDF OID
    /// it was built with.
    /// </summary>
    public override String getOid()
    {
      if (this.schema == kwmAVTOR_KT)
      {
        return "1.2.804.2.1.1.1.1.3.1.1";
      }
      return this.kdfOid;
    }

    /// <summary>
    /// Key transport uses a two-byte NULL (tag, then the zero length that a new array already
    /// holds); otherwise the caller's wrap parameters are returned unchanged.
    /// </summary>
    public override Byte[] getParams()
    {
      if (this.schema == kwmAVTOR_KT)
      {
        Byte[] param = new Byte[2];
        param[0] = (Byte)Ddec.InverserTag.TAG_NULL;
        return param;
      }
      return this.wrapPm;
    }

    /// <summary>
    /// Builds SEQUENCE { fixed OID prefix, ephemeral key, sync plus encrypted key, MAC } in
    /// wrappedKey. Only 32-byte keys are accepted, and that length check runs after the key
    /// derivation.
    /// </summary>
    private Boolean wrapAvtorKt(Byte[] keyOctets)
    {
      EcDHKD dh = new EcDHKD(this.ecc, this.certSBox, true);

      // DeriveKeySend returns an object array; slot 1 holds the shared secret and slot 2 the
      // ephemeral point, both cast here.
      Object[] ret = dh.DeriveKeySend(this.keyQ);
      Byte[] sharedSecret = (Byte[])ret[1];
      EcPoint ephPoint = (EcPoint)ret[2];

      if (keyOctets.Length != 32)
      {
        return false;
      }

      // imit ends up as OCTET STRING { 4 MAC bytes }: GetMAC4 fills bytes 2 to 5 and the tag and
      // length go in front.
      Byte[] imit = new Byte[6];
      /* Computing IMIT */
      Byte[] keyOctetsPadded = new Byte[42];
      // The MAC covers the plaintext key and is computed before SetSync, so the same engine then
      // encrypts under the fresh sync.
      Gost28147 g = new Gost28147(gostDefaultSBox, sharedSecret, true);
      g.MAC(keyOctets, keyOctets.Length);
      g.GetMAC4(imit, 2);
      imit[0] = (Byte)Ddec.InverserTag.TAG_OCTETSTRING;
      imit[1] = 4;

      /* Encrypting key */
      /* Generate synchropad */
      Byte[] synchroPad = new Byte[8];
      this.algs.generateRandom(synchroPad);
      /* Copy synchropad to keyOctetsPadded */
      Array.Copy(synchroPad, 0, keyOctetsPadded, 2, 8);
      /* Copy key to keyOctetsPadded */
      Array.Copy(keyOctets, 0, keyOctetsPadded, 10, keyOctets.Length);
      /* Encrypt data in keyOctetsPadded */
      g.SetSync(synchroPad);
      // Encrypts only the 32 key bytes at offset 10; bytes 2 to 9 keep the plain sync so the
      // receiver can read it.
      g.M2Enc(keyOctetsPadded, 10, keyOctets.Length);
       /* Build Der-structures */
      keyOctetsPadded[0] = (Byte)Ddec.InverserTag.TAG_OCTETSTRING;
      // 8 sync bytes plus 32 key bytes gives a content length of 40, and the whole 42-byte buffer
      // is one OCTET STRING.
      keyOctetsPadded[1] = (Byte)(8 + keyOctets.Length);

      /* Clear unused data */
      Array.Clear(sharedSecret, 0, 32);
      g.Cleanup();

      /* Pack ephemeral key into der */
      Byte[] pkUBytes = dh.toByteArrayLsb(ephPoint.x);
      // ephKey is built only so it can be copied into wrappedKey; the x coordinate goes
      // least-significant byte first whatever formatMSB says.
      this.ephKey = new Byte[2 + pkUBytes.Length];
      this.ephKey[0] = (Byte)Ddec.InverserTag.TAG_OCTETSTRING;
      this.ephKey[1] = (Byte)(pkUBytes.Length);
      Array.Copy(pkUBytes, 0, this.ephKey, 2, pkUBytes.Length);

      /* Pack wrappedKey */
      Byte[] derPrefixKt = 
      {
          0x06, 0x0b,
              0x2b, 0x06, 0x01, 0x04,
              0x01, 0x81, 0xda, 0x56, 0x02,
              0x04, 0x02,
      };
      /* Content =  derPrefix + ukm + encryptedKey + mac") */
      Int32 tlvLen = derPrefixKt.Length + this.ephKey.Length + keyOctetsPadded.Length + imit.Length;
      // The length is one short-form byte. Example: with a 32-byte coordinate the content is 13 +
      // 34 + 42 + 6 = 95 bytes.
      wrappedKey = new Byte[2 + tlvLen];
      wrappedKey[0] = (Byte)Ddec.InverserTag.TAG_SEQUENCE;
      wrappedKey[1] = (Byte)tlvLen;
      Array.Copy(derPrefixKt, 0, wrappedKey, 2, derPrefixKt.Length);
      Array.Copy(ephKey, 0, wrappedKey, (2 + derPrefixKt.Length), this.ephKey.Length);
      Array.Copy(keyOctetsPadded, 0, wrappedKey, (2 + derPrefixKt.Length + this.ephKey.Length), keyOctetsPadded.Length);
      Array.Copy(imit, 0, wrappedKey, (2 + derPrefixKt.Length + this.ephKey.Length + keyOctetsPadded.Length), imit.Length);

      // With ephKey null, getEphemeralKey returns null for this scheme; the ephemeral key travels
      // only inside wrappedKey.
      this.ephKey = null; /* temporary not set */
      return true;
    }

    /// <summary>
    /// Ephemeral key agreement: generates a key pair, derives a key-encryption key from it and the
    /// certificate point, and lets the factory's wrapper for kdfOid encrypt the content key. ephKey
    /// keeps the public key from the last attempt.
    /// </summary>
    private Boolean wrapUaP112(Byte[] keyOctets)
    {
      Int32 certumBugContador = 0;
      BigInt ua;
      EcPoint keyU;
      Byte[] keyUBytes;
      Byte[] wrapKek;
      /* Generate ephemoral key pair and check shared secret accordingly */
      while (true)
      {
        /* Generate ephemoral key pair */
        ua = this.ecc.GeneratePrivateKey();
        keyU = this.ecc.CalcPublicKey(ua);
        keyUBytes = this.ecc.toByteArray(keyU.x);
        // Reversal gives little-endian output to match the certificate's encoding when formatMSB
        // is false.
        if (!this.formatMSB) //Little Endian
        {
          Array.Reverse(keyUBytes);
        }

        /* Pack ephemeral key into der */
        this.ephKey = new Byte[2 + keyUBytes.Length];
        this.ephKey[0] = (Byte)Ddec.InverserTag.TAG_OCTETSTRING;
        this.ephKey[1] = (Byte)(keyUBytes.Length);
        Array.Copy(keyUBytes, 0, this.ephKey, 2, keyUBytes.Length);

        /* Compute shared secret */
        wrapKek = this.ecc.DeriveSharedSecret(ua, this.keyQ, this.cfrMode);
        // A null secret ends the wrap with false and leaves ephKey set from this attempt.
        if (wrapKek == null)
        {
          return false; /* no resource ? */
        }

        /* Check shared secret against Certum/CP3 bug */
        if (this.n739bugMode && ((this.schema & kwmP112_COMP) != 0))
        {
          // Up to 48 retries, 49 attempts in all; after the last retry a secret starting with zero
          // is accepted as is.
          if (wrapKek[0] == 0 && certumBugContador < 48)
          { /* have to retry */
            certumBugContador++;
            continue;
          }
        }

        /* Success, out-of-loop */
        break;
      }

      /* Build "wrapping" transformation and wrap key */
      SymmetricWrappingAlg wrapper = this.algs.getSymmetricWrappingAlg(kdfOid, this.wrapPm, wrapKek, null, 0);
      if (wrapper == null)
      {
        return false;
      }
      // The wrapper receives wrapKek by reference, and it is cleared right after wrap, so the
      // wrapper must have finished with it by then.
      this.wrappedKey = wrapper.wrap(keyOctets);

      /* Clear secret and ephemaral and tmp keys */
      Array.Clear(wrapKek, 0, wrapKek.Length);
      ua.Cleanup();
      
      return this.wrappedKey != null;
    }
    
    /// <summary>
    /// Fails without wrapping if construction failed; a low byte other than 0 or 1 also returns
    /// false.
    /// </summary>
    public override Boolean wrap(Byte[] keyOctets)
    {
      if (!this.initialized)
      {
        return false;
      }
      switch (this.schema & 0xFF)
      {
        case kwmAVTOR_KT:
          return wrapAvtorKt(keyOctets);
        case kwmP112:
          return wrapUaP112(keyOctets);
      }
      return false;
    }

    public override Byte[] getWrappedKey()
    {
      return this.wrappedKey;
    }

    public override Byte[] getEphemeralKey()
    {
      return this.ephKey;
    }
  }

  /// <summary>
  /// Wraps keys with Gost28147 under a key-encryption key derived by deriveRfc5753 from the shared
  /// secret, using the parameters as key info and the common data as the optional user keying
  /// material.
  /// </summary>
  internal class SymmetricWrappingGost5 : SymmetricWrappingAlg
  {
    private CryptoAlgorithmFactory algs;
    private String kdfOid;
    private Byte[] param;
    private Byte[] kekOctets;

    /// <summary>
    /// Builds a tag plus DER length header. The write order matters because later writes overwrite
    /// earlier ones. Example: 100 gives {tag, 100}; 200 gives {tag, 0x81, 200}; 300 gives {tag,
    /// 0x82, 0x01, 0x2C}.
    /// </summary>
    private static Byte[] makeDerTL(Int32 tag, Int32 dataSize)
    {
      /* evaluate length of resulting der */
      Int32 additionalDerBytes = 0;
      if (dataSize > 127)
      {
        additionalDerBytes += 1;
      }
      if (dataSize > 255)
      {
        additionalDerBytes += 1;
      }
      /* pack der TL */
      Byte[] derTL = new Byte[2 + additionalDerBytes];
      derTL[additionalDerBytes] = (Byte)(dataSize >> 8);
      derTL[0 + 1] = (Byte) (128 + additionalDerBytes);
      derTL[0 + 1 + additionalDerBytes] = (Byte)(dataSize & 255);
      derTL[0 + 0] = (Byte)tag;
      /* return value */
      return derTL;
    }

    /// <summary>
    /// Counter-mode hash derivation: each round hashes ZZ, a 4-byte big-endian counter starting at
    /// 1, a SEQUENCE header, keyInfo, the optional ukm and the key-size field, and appends digest
    /// bytes until kekBits / 8 bytes are filled.
    /// </summary>
    internal static Byte[] deriveRfc5753(Int32 kekBits, 
                                         Byte[] ZZ,
                                         Byte[] keyInfo, 
                                         Byte[] ukm, 
                                         MessageDigestAlg digestAlg)
    {
      Byte[] derUkm = null;
      Byte[] derUkmOs = null;
      // Bytes 4 and 5 stay zero; only the low 16 bits of kekBits are written, at bytes 6 and 7.
      Byte[] derSuppPrivInfo = {
              0xa2, 0x06, 0x04, 0x04,
              0, 0, 0, 0, /* fake key size in bits (4 octets) */
      };

      // Example: kekBits 256 stores 0x01 at byte 6 and 0x00 at byte 7.
      derSuppPrivInfo[6] = (Byte) (kekBits >> 8);
      derSuppPrivInfo[7] = (Byte) (kekBits);

      Int32 tlvLen = keyInfo.Length + derSuppPrivInfo.Length;
      // ukm is wrapped twice, as [0] { OCTET STRING ukm }. Example: a 64-byte ukm gives headers
      // {0x04, 64} and {0xA0, 66}, adding 68 bytes to tlvLen.
      if (ukm != null)
      {
        derUkmOs = makeDerTL((Int32)Ddec.InverserTag.TAG_OCTETSTRING, ukm.Length);
        derUkm = makeDerTL(0xA0, derUkmOs.Length + ukm.Length);
        tlvLen += derUkm.Length + derUkmOs.Length + ukm.Length;
      }

      // The SEQUENCE length covers keyInfo, the optional ukm and the key-size field, so all three
      // must be added to tlvLen before this header is built.
      Byte[] derPublicInfo = makeDerTL((Int32)(Ddec.InverserTag.TAG_SEQUENCE), tlvLen);

      /* do process iterations */
      Byte[] counterBytes;
      {
        // A fresh array each call, so every derivation starts counting at 1.
        Byte[] lCounterBytes = { 0, 0, 0, 1 };
        counterBytes = lCounterBytes;
      }
      Byte[] kekOctets = new Byte[(kekBits / 8)];
      Int32 filledSize = 0;
      do
      {
        digestAlg.update(ZZ);
        digestAlg.update(counterBytes);
        digestAlg.update(derPublicInfo);
        digestAlg.update(keyInfo);
        if (ukm != null)
        {
          digestAlg.update(derUkm);
          digestAlg.update(derUkmOs);
          digestAlg.update(ukm);
        }
        digestAlg.update(derSuppPrivInfo);
        Byte[] finalDigest = digestAlg.getDigest();

        // The last round copies only what is still needed. Example: a 32-byte digest with kekBits
        // 256 needs one round; with kekBits 512 it needs two rounds, counters 1 and 2.
        Int32 xCopy = kekOctets.Length - filledSize;
        if (xCopy > finalDigest.Length)
        {
          xCopy = finalDigest.Length;
        }
        Array.Copy(finalDigest, 0, kekOctets, filledSize, xCopy);
        filledSize += xCopy;
        // Only the lowest counter byte increments.
        ++counterBytes[3];
      } while (filledSize < kekOctets.Length);

      /* return kek */
      return kekOctets;
    }

    /// <summary>
    /// param is cloned so later changes by the caller do not alter getParams; the key-encryption
    /// key is always 256 bits here.
    /// </summary>
    public SymmetricWrappingGost5(
                String                 kdfOid,
                Byte[]                 param,
                Byte[]                 sharedSecret,
                Byte[]                 commonData,
                MessageDigestAlg       digestAlg,
                CryptoAlgorithmFactory algs)
    {
      this.kdfOid = kdfOid;
      this.param = (Byte[]) param.Clone();
      this.algs = algs;

      Int32 szAhead = 0;
      // Except for KDF OIDs ending in ".0", leading zero bytes of the secret are dropped before
      // derivation.
      if (!kdfOid.EndsWith(".0"))
      {
        // Stops one byte before the end, so at least one byte always remains; an empty secret
        // throws on the first index. Example: a 32-byte secret starting 0, 0, 5 gives szAhead 2
        // and a 30-byte xShared.
        while (sharedSecret[szAhead] == 0 && szAhead < sharedSecret.Length - 1)
        {
          ++szAhead;
        }
      }
      Byte[] xShared = new Byte[sharedSecret.Length - szAhead];
      Array.Copy(sharedSecret, szAhead, xShared, 0, sharedSecret.Length - szAhead);

      // param doubles as the key-info input and commonData as the optional ukm.
      kekOctets = SymmetricWrappingGost5.deriveRfc5753(
              256,
              xShared,
              param,
              commonData,
              digestAlg);
      Array.Clear(xShared, 0, xShared.Length);
    }

    public override String getOid()
    {
      return this.kdfOid;
    }

    public override Byte[] getParams()
    {
      return this.param;
    }

    /// <summary>
    /// A fresh random 8-byte sync goes into each wrap, so wrapping the same key twice gives
    /// different output.
    /// </summary>
    public override Byte[] wrap(Byte[] keyOctets)
    {
      Byte[] imitSync = new Byte[8];
      this.algs.generateRandom(imitSync);
      /* Encrypt key */
      Gost28147 c = new Gost28147(
          MessageDigestGost34311.gostDefaultSBox,
          kekOctets,
          true);
      Byte[] wrappedKey = c.WrapKey(imitSync, keyOctets, 0, keyOctets.Length);
      /* Clearing */
      c.Cleanup();
      return wrappedKey;
    }

    /// <summary>
    /// Uses the same default S-box and key-encryption key as wrap; no sync is passed, so UnwrapKey
    /// must take it from wrappedKey.
    /// </summary>
    public override Byte[] unwrap(Byte[] wrappedKey)
    {
      /* Decrypt wrapped data */
      Gost28147 c = new Gost28147(
          MessageDigestGost34311.gostDefaultSBox,
          this.kekOctets,
          true);
      Byte[] unwrappedKey = c.UnwrapKey(wrappedKey, 0, wrappedKey.Length);
      return unwrappedKey;
    }
  }

  /// <summary>
  /// Two-pass Dstu7624 key wrap with a 256-bit MAC; its block and key sizes both equal the derived
  /// key-encryption key's length.
  /// </summary>
  internal class SymmetricWrappingDstu7624wrap11 : SymmetricWrappingAlg
  {
    private CryptoAlgorithmFactory algs;
    private String kdfOid;
    private Byte[] param;
    private Byte[] kekOctets;
    /// <summary>
    /// Fixed IV for the outer pass, used in both wrap and unwrap; changing it makes earlier wrapped
    /// keys unreadable.
    /// </summary>
    private Byte[] sync0 = {
                0x69, 0x73, 0x27, 0x1D, 0x6E, 0x61, 0x1D, 0x06,
                0x61, 0x67, 0x15, 0x04, 0x6C, 0x65, 0x50, 0x4C,
                0x20, 0x20, 0x00, 0x4F, 0x6D, 0x68, 0x01, 0x1F,
                0x65, 0x61, 0x0C, 0x0C, 0x73, 0x73, 0x47, 0x14
            };

    /// <summary>
    /// kekLength is in bits and goes straight to deriveRfc5753; unlike SymmetricWrappingGost5, the
    /// secret keeps its leading zero bytes.
    /// </summary>
    public SymmetricWrappingDstu7624wrap11(
                String                 kdfOid,
                Byte[]                 param,
                Int32                  kekLength,
                Byte[]                 sharedSecret,
                Byte[]                 commonData,
                MessageDigestAlg       digestAlg,
                CryptoAlgorithmFactory algs)
    {
      this.kdfOid = kdfOid;
      this.param = (Byte[]) param.Clone();
      this.algs = algs;

      this.kekOctets = SymmetricWrappingGost5.deriveRfc5753(
              kekLength,
              sharedSecret,
              param,
              commonData,
              digestAlg);
    }

    public override String getOid()
    {
      return this.kdfOid;
    }

    public override Byte[] getParams()
    {
      return this.param;
    }

    /// <summary>
    /// Output layout is 32 random bytes, then the key, then a 32-byte MAC, so output is the key
    /// length plus 64. Example: a 32-byte key wraps to 96 bytes.
    /// </summary>
    public override Byte[] wrap(Byte[] keyOctets)
    {
      Dstu7624 c = new Dstu7624(
              (this.kekOctets.Length * 8), 
              (this.kekOctets.Length * 8),
              this.kekOctets);
      Int32 len = keyOctets.Length;
      Byte[] wrappedKey = new Byte[len + 32 + 32];
      Array.Copy(keyOctets, 0, wrappedKey, 32, len);
      // The MAC covers the plaintext key and is taken before any encryption.
      c.UpdateMAC(keyOctets, 0, len);
      c.GetMAC(wrappedKey, (32 + len), 256);

      Byte[] firstBlock = new Byte[32];
      this.algs.generateRandom(firstBlock);
      Array.Copy(firstBlock, 0, wrappedKey, 0, 32);
      
      // The 32-byte random prefix acts as the inner IV, which matches one cipher block when the
      // key-encryption key is 256 bits.
      c.SetIV(firstBlock, 0);
      c.EncryptCFB(wrappedKey, 32, len + 32);
      
      // Reversing and then encrypting the whole buffer under sync0 also hides the random prefix
      // that unwrap needs as its inner IV.
      Array.Reverse(wrappedKey);
      c.SetIV(this.sync0, 0);
      c.EncryptCFB(wrappedKey, 0, wrappedKey.Length);
      return wrappedKey;
    }

    /// <summary>
    /// Undoes wrap in reverse order and returns null when the buffer is too short or the MAC does
    /// not match.
    /// </summary>
    public override Byte[] unwrap(Byte[] wrappedKey)
    {
      // Anything up to 64 bytes cannot hold the prefix, the MAC and at least one key byte.
      if (wrappedKey == null || wrappedKey.Length <= 64)
      {
        return null;
      }
      Dstu7624 c = new Dstu7624(
              (this.kekOctets.Length * 8), 
              (this.kekOctets.Length * 8),
              this.kekOctets);
      Int32 len = wrappedKey.Length - 64;
      Byte[] x = (Byte[]) wrappedKey.Clone();
      // Works on a clone, so the caller's buffer is left unchanged.
      c.SetIV(this.sync0, 0);
      c.DecryptCFB(x, 0, x.Length);
      Array.Reverse(x);
      // After reversal the first 32 bytes are the random prefix again, and they serve as the IV
      // for the inner layer.
      c.SetIV(x, 0);
      c.DecryptCFB(x, 32, (len + 32));
      c.SetIV(null, 0);

      // The MAC is recomputed over the decrypted key and compared with the trailing 256 bits.
      c.UpdateMAC(x, 32, len);
      if (!c.CheckMAC(x, (32 + len), 256))
      {
        return null;
      }

      Byte[] unwrappedKey = new Byte[len];
      Array.Copy(x, 32, unwrappedKey, 0, len);
      Array.Clear(x, 0, x.Length);
      return unwrappedKey;
    }
  }

  /// <summary>
  /// Dstu7624 key wrap using the engine's EncryptKW and DecryptKW, with block and key sizes packed
  /// into one constructor argument.
  /// </summary>
  internal class SymmetricWrappingDstu7624KW : SymmetricWrappingAlg
  {
    private String kdfOid;
    private Byte[] param;
    private Int32 blkLen;
    private Byte[] kekOctets;

    public SymmetricWrappingDstu7624KW(
                String                 kdfOid,
                Byte[]                 param,
                Int32                  blkModeKekLength,
                Byte[]                 sharedSecret,
                Byte[]                 commonData,
                MessageDigestAlg       digestAlg,
                CryptoAlgorithmFactory algs)
    {
      this.kdfOid = kdfOid;
      this.param = (Byte[]) param.Clone();

      // Low nibble times 128 gives the block size in bits; bits 4 to 15 give the key-encryption
      // key size in bits. Example: 0x0102 gives a 256-bit block and a 256-bit key; 0x0101 gives a
      // 128-bit block and a 256-bit key.
      this.blkLen = (blkModeKekLength & 0x0F) * 128;
      Int32 kekLength = (blkModeKekLength & 0xFFF0);
      this.kekOctets = SymmetricWrappingGost5.deriveRfc5753(
              kekLength,
              sharedSecret,
              param,
              commonData,
              digestAlg);
    }

    public override String getOid()
    {
      return this.kdfOid;
    }

    public override Byte[] getParams()
    {
      return this.param;
    }

    public override Byte[] wrap(Byte[] keyOctets)
    {
      Dstu7624 c = new Dstu7624(this.blkLen, (this.kekOctets.Length * 8), this.kekOctets);
      // A new engine is built on every call, so no state carries over between wraps.
      return c.EncryptKW(keyOctets, 0, keyOctets.Length, 2);
    }

    public override Byte[] unwrap(Byte[] wrappedKey)
    {
      Dstu7624 c = new Dstu7624(this.blkLen, (this.kekOctets.Length * 8), this.kekOctets);
      Byte[] keyNotEnough = (Byte[]) (wrappedKey.Clone()); /* because of in-place unwrap */
      Int32 kekLen = c.DecryptKW(keyNotEnough, 0, keyNotEnough.Length, 2);
      // A negative length from DecryptKW signals failure; otherwise only that many leading bytes
      // of the buffer are the key.
      if (kekLen < 0)
      {
        return null;
      }
      Byte[] kekOctets = new Byte[kekLen];
      Array.Copy(keyNotEnough, 0, kekOctets, 0, kekLen);
      Array.Clear(keyNotEnough, 0, keyNotEnough.Length);
      return kekOctets;
    }
  }

  /// <summary>
  /// Computes an 8-byte Gost28147 MAC through the digest interface; only the S-box is read from
  /// param, and no IV is applied.
  /// </summary>
  internal class MacingGost28147 : MessageDigestAlg  
  {
    private Int32 mode;
    private Byte[] pParams;
    private Gost28147 h;

    public MacingGost28147(
                Int32 mode,
                Byte[] param,
                Byte[] keyOctets)
    {
      this.mode = mode;
      this.pParams = null;
      // Same parsing as ContentEncryptionGost28147, but only the S-box offset is kept; an IV in
      // param is skipped.
      Int32 offs14of = 0;
      /* Определим, какие параметры в каком виде передаются:
        SBox только                                    в виде: 0x04 1 0x40 + SBox[64]
        IV, SBox                                       в виде: 0x30 L+x 0x04 1 0x08 + IVlen[8] 0x04 1 0x40 + SBox[64]
      */
      if (param != null && param.Length >= 2)
      {
        if (param[0] == (Byte)Ddec.InverserTag.TAG_OCTETSTRING) 
        {
          if (param[1] == 64 && param.Length >= 66)
          {
            offs14of = 2;
          }
        }
        // An IV-first SEQUENCE contributes only its S-box, found at offset 14 when byte 13 is 64.
        if (param[0] == (Byte)Ddec.InverserTag.TAG_SEQUENCE && param[1] >= 10 && param.Length >= 4)
        {
          if (param[3] == 64 && param.Length >= 68)
          {
            offs14of = 4;
          }
          if (param[3] == 8) 
          {
             if (param[1] >= 76 && param.Length >= 78) //CP3 vs cp4 workaround
            {   
              if (param[13] == 64)
              {
                offs14of = 14;
              }
            }
          }
        }
      }
      // pParams stays null without an S-box; when set, its IV slot keeps the template bytes.
      if (offs14of != 0)
      {
        this.pParams = (Byte[])ContentEncryptionGost28147.gostDefaultParams.Clone();
        Array.Copy(param, offs14of, this.pParams, 14, 64);
      }
      Byte[] sBox = new Byte[64];
      if (offs14of != 0)
      {
        Array.Copy(param, offs14of, sBox, 0, 64);
      }
      else
      {
        Array.Copy(ContentEncryptionGost28147.gostDefaultParams, 14, sBox, 0, 64);
      }
      // keyOctets is passed through without being copied or length-checked here.
      this.h = new Gost28147(sBox, keyOctets, true);
    }

    public override String getOid()
    {
      return "1.2.804.2.1.1.1.1.1.1.4";
    }

    public override Byte[] getParams()
    {
      return this.pParams;
    }

    public override Int32 getBlockSize()
    {
      return 8;
    }

    public override void update(
                Byte[] data,
                Int32 ofs,
                Int32 len)
    {
      this.h.MAC(data, ofs, len);
    }

    public override void update(
                Byte[] data)
    {
      this.h.MAC(data, 0, data.Length);
    }

    /// <summary>
    /// Reads the MAC first and then calls ClearSync; swapping the two calls would change what is
    /// returned.
    /// </summary>
    public override Byte[] getDigest()
    {
      Byte[] mac8 = new Byte[8];
      this.h.GetMAC8(mac8, 0);
      this.h.ClearSync();
      return mac8;
    }
  }
}
