/*
 * Reads values out of DER-encoded bytes by walking a compact template string. DerGetElementPtr is
 * the core walker: uppercase letters enter a constructed element and narrow the bound, lowercase
 * letters skip one element after checking its tag, f/a/j/F search a set of attributes for an OID,
 * and the last letter selects the element to return. The typed getters for buffers, OIDs,
 * integers, booleans, strings and times call the walker and then convert the located bytes.
 * DerFindFirstElement and DerFindNextElement iterate the children of a located container through a
 * DerSearchRec. Every routine returns 0 on success or a negative error code, and the helpers move
 * a shared Pointer position as they parse.
 */
using System;

namespace BridaVia {
    /// <summary>
    /// Implementing functions for a simplified ASN.1 encapsulatin/decoding
    /// </summary>
    public static class Ddec {
        /// <summary>
        /// Negative error codes returned by the public getters; DDEC_OK (0) means success.
        /// </summary>
        private const int derrInvalidType = -1;
        private const int derrInvalidPathType = -2;
        private const int derrOutOfBounds = -3;
        private const int derrElementTooLong = -4;
        private const int derrInvalidTemplate = -5;
        private const int derrInvalidValue = -6;
        private const int derrNoMoreData = -7;
        private const int derrConstructed = -9;

        public const int DDEC_OK = 0;
        public const byte DER_OCTSTR = 0x04;
        public const byte DER_OID = 0x06;

        public enum InverserTag { TAG_OCTETSTRING = 0x04, TAG_NULL = 0x05, TAG_SEQUENCE = 0x30 }

        #region public


        /// <summary>
        /// Returns the full size of the element whose tag byte is at the pointer: header plus
        /// contents, read from the length byte at offset 1. It assumes a single-byte tag. Example:
        /// 30 05 gives 7, and 30 82 01 00 gives 4 + 256 = 260. It returns 0 for a null pointer or
        /// for a length longer than four octets, and callers treat 0 as unknown.
        /// </summary>
        public static int DerGetTotalSize(Pointer derHeader) {
            if(derHeader.isNULL) return 0;
            Pointer p = derHeader;
            int b = p.Get(1);

            if(b < 128)
                return 2 + (b & 127);
            // Indefinite length (0x80): the children are measured by scanning, starting at the
            // length byte.
            if(b == 128)
                return 2 + DdecGetObjLen(p.ClonePos(1));
            if (b == 129)
                return 3 + p.Get(2);
            if(b == 130)
                return 4 + (p.Get(2) << 8) + p.Get(3);
            if(b == 131)
                return 5 + (p.Get(2) << 16) + (p.Get(3)<<8) + p.Get(4);
            if(b == 132)
                return 6 + (p.Get(2) << 24) + (p.Get(3) <<16) + (p.Get(4) << 8) + p.Get(5);
            return 0;

        }
        /// <summary>
        /// Same calculation for an array whose tag is at index 0. Each long form first checks that
        /// the array holds all of its length octets, so a truncated header yields 0 instead of an
        /// index error.
        /// </summary>
        public static int DerGetTotalSize(byte[] derHeader) {
            if(derHeader == null) return 0;
            int pLen = derHeader.Length;
            if(pLen < 2) return 0;
            if(derHeader[1] < 128)
                return 2 + (derHeader[1] & 127);
            if(derHeader[1] == 128) {
                Pointer p = new Pointer(derHeader, 1);
                return 2 + DdecGetObjLen(p);
            }
            if(derHeader[1] == 129 && pLen > 2)
                return 3 + derHeader[2];
            if(derHeader[1] == 130 && pLen > 3)
                return 4 + (derHeader[2] << 8) + derHeader[3];
            if(derHeader[1] == 131 && pLen > 4)
                return 5 + (derHeader[2] << 16) + (derHeader[3] << 8) + derHeader[4];
            if(derHeader[1] == 132 && pLen > 5)
                return 6 + (derHeader[2] << 24) + (derHeader[3] << 16) + (derHeader[4] << 8) + derHeader[5];
            return 0;
        }

        /// <summary>
        /// Expects DP on a length byte and consumes the length octets, leaving DP on the first
        /// content byte. Long form is big-endian over 1 to 4 octets, for example 82 01 2C gives
        /// 300. A four-octet length with the top bit set overflows to a negative value and is
        /// clamped to 0. Five or more length octets also return 0.
        /// </summary>
        private static int DdecGetObjLen(Pointer DP) {
            byte b = DP.Current;
            DP.Next();
            if((b & 128) == 0)
                return b;
            // Indefinite form: sums child sizes on a clone until a zero tag byte, then requires a
            // second zero (end-of-contents). The total starts at 2 to count those two bytes. For
            // 30 80 02 01 05 00 00 this returns 5, and DerGetTotalSize then reports 7.
            if(b == 128) {
                Pointer pm = DP.ClonePos(0);
                int tot = 2;
                while(pm.Current != 0) {
                    int s = DerGetTotalSize(pm);
                    if(s == 0)
                        return 0;
                    tot += s;
                    pm.Next(s);
                }
                if(pm.Get(1) != 0)
                    return 0;
                return tot;
            }
            b = (byte)(b & 127);
            if(b <= 4) {
                int tot = 0;
                for(int i = 0; i < b; i++) {
                    tot *= 256;
                    tot += DP.Current;
                    DP.Next();
                }
                if(tot < 0)
                    tot = 0;
                return tot;
            }
            return 0;
        }


        /// <summary>
        /// Recovers the tag of an element from a pointer to its contents by stepping back over the
        /// length octets that a minimal definite encoding of valueSz would need, then two more
        /// bytes. Size 100 uses short form, so only Prev(2) applies. Size 200 is encoded as 81 C8,
        /// so there is one extra step back. It works on a clone, so the caller's pointer stays
        /// where it was.
        /// </summary>
        private static byte DdecPickTag(Pointer value, int valueSz) {
            Pointer p = value.ClonePos(0);
            if(valueSz > 127)
                p.Prev();
            if(valueSz > 255)
                p.Prev();
            if(valueSz > 65535)
                p.Prev();
            if(valueSz > 16777215)
                p.Prev();
            return p.Prev(2).Current;
        }

        /// <summary>
        /// Converts dotted OID text to base-128 content octets, with the high bit set on every byte
        /// except the last of each arc. The first arc is read as the single digit at index 0, and
        /// parsing resumes at index 2. It is merged into the first encoded arc as 40*a1 + a2, and
        /// a1 is then set to -1 so it is added only once. Example: "1.2.840" gives 2A, then 840
        /// splits into 86 48.
        /// </summary>
        private static int DerOidstrToOctets(string s, out byte[] pData) {
            pData = new byte[0];
            int ix = 2;
            int a1 = s[0] - '0';
            int a2 = 0, aLen = s.Length;
            while(ix < aLen) {
                while(ix < aLen && s[ix] != '.') {
                    a2 = (a2 * 10) + (s[ix] - '0');
                    ix++;
                }
                ix++;   //После точки
                for(int j = 4; j >= 1; j--) {
                    if((a2 >> (j*7)) != 0) {
                        Array.Resize(ref pData, pData.Length + 1);
                        pData[pData.Length-1] = (byte)((a2 >> (j*7)) & 127 | 128);
                    }
                }
                if(a1 >= 0)
                    a2 += a1 * 40;
                Array.Resize(ref pData, pData.Length + 1);
                pData[pData.Length-1] = (byte)(a2 & 127);
                a2 = 0;
                a1 = -1;
            }
            return pData.Length;

        }

        /// <summary>
        /// Wraps the octets in tag 06 with a one-byte short-form length. "1.2.840" becomes 06 03 2A
        /// 86 48. A string with no second arc, such as "1", yields no octets, so the method returns
        /// 0 and leaves pData null.
        /// </summary>
        internal static int DerEncodeOid(string oid, out byte[] pData) {
            pData = null;
            int bLen = DerOidstrToOctets(oid, out byte[] buf);
            if(bLen == 0)
                return 0;
            pData = new byte[2 + buf.Length];
            pData[0] = 0x06;
            pData[1] = (byte)bLen;
            Array.Copy(buf, 0, pData, 2, bLen);
            return pData.Length;
        }

        internal static bool DerIsOidInCsvList(byte[] derOid, string oidsList) {
            return DerIsOidInCsvList(new Pointer(derOid), oidsList);
        }

        /// <summary>
        /// Template "D" requires the pointer to sit on an OID element and decodes its contents. Any
        /// decode failure or a null list returns false. Matching is exact against entries split on
        /// commas and spaces. The empty entries produced by ", " cannot match, because a decoded
        /// OID always has at least one arc.
        /// </summary>
        internal static bool DerIsOidInCsvList(Pointer derOid, string oidsList) {
            if(oidsList == null)
                return false;
            int err;
            string sOid;
            if((err = DerGetElementOid(derOid, "D", out sOid)) != 0)
                return false;
            return Array.IndexOf(oidsList.Split(new char[] { ',', ' ' }), sOid) >= 0;
        }

    /// <summary>
    /// Checks the tag at DP for an uppercase command and moves DP into its contents. E accepts any
    /// non-universal class with the constructed bit, optionally with tag number cNN. Y checks class
    /// and number only. S, U, G and Q require SEQUENCE, SET, BIT STRING and OCTET STRING.
    /// </summary>
    private static int DdecEnter(Pointer DP, char c, int cNN, ref int MaxDP) {
        int len;

        byte b = DP.Current;
        bool fl;
        switch(c) {
            case 'E':
                fl = ((b & 192) != 0) && (((b & 32) != 0));
                if(cNN >= 0) fl = fl && ((b & 31) == cNN);
                break;
            case 'Y':
                fl = ((b & 192) != 0) && ((b & 31) == cNN);
                break;
            case 'S':
                fl = (b == 48);
                break;
            case 'U':
                fl = (b == 49);
                break;
            case 'G':
                fl = (b == 3);
                break;
            case 'Q':
                fl = (b == 4);
                break;
            default:
                return derrInvalidTemplate;
        }
        if(!fl)
            return derrInvalidPathType;
        DP.Next();
        // Indefinite length leaves MaxDP unchanged, so the enclosing bound still limits the walk.
        // A definite length narrows MaxDP to the end of this element's contents.
        if(DP.Current == 128) {
            len = 0;
            DP.Next();
        } else {
            len = DdecGetObjLen(DP);
            MaxDP = DP._pos + len;
        }
        // The first content byte of a BIT STRING counts unused bits, so it is stepped over to
        // reach the data.
        if((c == 'G') && (len > 0))
            DP.Next();   // Пропуск счетчика битов
        return 0;
    }

    /// <summary>
    /// Skips whole elements for a lowercase command after checking each tag. 'x' accepts any
    /// nonzero tag, and "x3" skips three elements. Reaching MaxDP before a skip returns
    /// derrOutOfBounds. With an 'o' prefix, a tag mismatch returns 0 without moving, so the next
    /// template command is tried on the same element. Indefinite-length elements are skipped
    /// correctly, because DdecGetObjLen returns their contents plus the end-of-contents bytes.
    /// </summary>
    private static int DdecSkip (Pointer DP, char c, int cNN, bool opt, int MaxDP) {
            int clSkip = 1;
            if((c == 'x') && (cNN > 0))
                clSkip = cNN;
            for(int k = 1; k <= clSkip; k++) {
                if(DP._pos >= MaxDP)
                    return derrOutOfBounds;
                byte b = DP.Current;
                bool fl;
                switch(c) {
                    case 'e':
                        fl = ((b & 192) != 0) && (((b & 32) != 0));
                        if(cNN >= 0) fl = fl && ((b & 31) == cNN);
                        break;
                    case 's':
                        fl = (b == 48);
                        break;
                    case 'u':
                        fl = (b == 49);
                        break;
                    case 'y':
                        fl = ((b & 192) != 0) && ((b & 31) == cNN);
                        break;
                    case 'c':
                        // String types accepted by 'c': UTF8String 12, NumericString 18,
                        // PrintableString 19, T61String 20, VideotexString 21, IA5String 22,
                        // GraphicString 25, VisibleString 26, GeneralString 27, UniversalString 28
                        // and BMPString 30.
                        fl = (b==12 || b==18 || b==19 || b==20 || b==21 || b==22 || b==25 || b==26 || b==27 || b==28 || b==30);
                        break;
                    case 't':
                        fl = (b == 23) || (b == 24);
                        break;
                    case 'b':
                        fl = (b == 1);
                        break;
                    case 'i':
                        fl = (b == 2);
                        break;
                    case 'g':
                        fl = (b == 3);
                        break;
                    case 'q':
                        fl = (b == 4);
                        break;
                    case 'n':
                        fl = (b == 5);
                        break;
                    case 'd':
                        fl = (b == 6);
                        break;
                    case 'r':
                        fl = (b == 9);
                        break;
                    case 'z':
                        fl = (b == 10);
                        break;
                    case 'x':
                        fl = (b!=0);
                        break;
                    default:
                        return derrInvalidTemplate;
                }
                if(!fl) {
                    if (opt) return 0;
                    return derrInvalidPathType;
                }
                DP.Next();
                int len = DdecGetObjLen(DP);
                DP.Next(len);
            }
            return 0;
        }
    private static int DdecFindRdnSet(Pointer DP, char cmd, ref int ix, string tpl, ref int MaxDP) {
            int hLen = 0;
            byte[] buffOid;
            int MaxDP2 = 0;
            bool BmpString = false;

            int r;
            switch(cmd | 32) {
                case 'f':
                    r = DdecEnter(DP, 'S', -1, ref MaxDP);
                    break;
                case 'a':
                    r = DdecEnter(DP, 'U', -1, ref MaxDP);
                    break;
                case 'j': {
                        int cNN = -1;
                        while((ix < tpl.Length) && (tpl[ix] >= '0') && (tpl[ix] <= '9')) {
                            if(cNN == -1) cNN = 0;
                            cNN = cNN * 10 + (tpl[ix] - '0');
                            ix++;
                        }
                        r = DdecEnter(DP, 'E', cNN, ref MaxDP);
                        break;
                    }
                default:
                    r = derrInvalidTemplate;
                    break;
            }
            if(r != 0)
                return r;
            if((ix < tpl.Length) && (tpl[ix] == ':')) ix++;
            while((ix < tpl.Length) && (tpl[ix] == ' '))
                ix++;
            int i = 0;
            while((ix + i < tpl.Length) && ((tpl[ix + i] == '.') || ((tpl[ix + i] >= '0') && (tpl[ix + i] <= '9'))))
                i++;
            string oidStr = tpl.Substring(ix, i);
            ix += i;
            int tlen = DerOidstrToOctets(oidStr, out buffOid);   // Строковый OID в массив октетов
            // If the first child is a SET (0x31), the children are treated as SET { SEQUENCE {
            // OID, value } }, as in a Name; otherwise each child is a SEQUENCE { OID, value }. The
            // BmpString flag records which of these layouts applies.
            if(DP._pos < MaxDP)
            {
                BmpString = DP.Current == 49;
            }
            while(DP._pos < MaxDP)
            {
                if(!BmpString)
                    r = DdecEnter(DP, 'S', -1, ref hLen);
                else {
                    r = DdecEnter(DP, 'U', -1, ref hLen);
                    if(r == 0)
                        r = DdecEnter(DP, 'S', -1, ref MaxDP2);
                }
                if(r != 0)
                    return r;
                if(DP.Current == 0x06) {
                    DP.Next();
                    int pLen = DdecGetObjLen(DP);
                    if (pLen == tlen && DP.CompareTo(buffOid)) {
                        DP.Next(pLen);
                        MaxDP = hLen;
                        return 0;
                    }
                }
                // hLen holds the end of the current child as set by DdecEnter, so a mismatch jumps
                // straight to the next child.
                DP.SetPosition(hLen);
            }
            r = derrInvalidPathType;
            return r;
        }


    /// <summary>
    /// Handles the last template command. A lowercase letter (ASCII bit 32 set) returns the whole
    /// element with its header. An uppercase letter returns only the contents, and for a BIT STRING
    /// also drops the unused-bits byte. For 04 03 AA BB CC, "q" gives the pointer at 04 with size
    /// 5, and "Q" gives the pointer at AA with size 3. A tag mismatch here reports derrInvalidType,
    /// not derrInvalidPathType.
    /// </summary>
    private static int DdecGetPtr (Pointer DP, char c, int cNN, out Pointer outPtr, out int Size, int aMaxDP) {
        Size = 0;
        outPtr = DP;
        byte b = DP.Current;
        bool fl;
        switch(c) {
            case 'c':
            case 'C':
                fl = (b == 12) || (b == 18) || (b == 19) || (b == 20) || (b == 21) || (b == 22) || (b == 25) ||(b == 26) || (b == 27) || (b == 28) || (b == 30);
                break;
            case 't':
            case 'T':
                fl = (b == 23) || (b == 24);
                break;
            case 'b':
            case 'B':
                fl = (b == 1);
                break;
            case 'i':
            case 'I':
                fl = (b == 2);
                break;
            case 'g':
            case 'G':
                fl = (b == 3);
                break;
            case 'q':
            case 'Q':
                // Masking bit 32 also accepts constructed OCTET STRING (0x24).
                fl = ((b & 223) == 4);
                break;
            case 'n':
            case 'N':
                fl = (b == 5);
                break;
            case 'd':
            case 'D':
                fl = (b == 6);
                break;
            case 'r':
            case 'R':
                fl = (b == 9);
                break;
            case 'z':
            case 'Z':
                fl = (b == 10);
                break;
            case 's':
            case 'S':
                fl = (b == 48);
                break;
            case 'u':
            case 'U':
                fl = (b == 49);
                break;
            case 'e':
            case 'E':
                fl = ((b & 192) != 0) && (((b & 32) != 0));
                if(cNN >= 0)
                    fl = fl && ((b & 31) == cNN);
                break;
            case 'y':
            case 'Y':
                fl = ((b & 192) != 0) && ((b & 31) == cNN);
                break;
            case 'x':
            case 'X':
                fl = (b != 0);
                break;
            default:
                return derrInvalidTemplate;
        }
        if(!fl)
            return derrInvalidType;
        int len;
        int lpos = DP._pos;
        DP.Next();
        len = DdecGetObjLen(DP);
        if((Convert.ToInt32(c) & 32) != 0) {
            len = DP._pos - lpos + len;
        } else {
            if (b == 3) {
                DP.Next();
                len--;
            }
            lpos = DP._pos;
        }
        if(lpos + len > aMaxDP)
            return derrOutOfBounds;
        outPtr = DP.ClonePos(0);
        outPtr.SetPosition(lpos);
        Size = len;
        // For a constructed element under 'Q' or 'Y', outPtr and Size are still filled before
        // derrConstructed is returned; DerGetElementBuf treats that code as a request to
        // concatenate the segments.
        if ((b & 32) != 0) {
            if(c == 'Q' || c == 'Y')
                return derrConstructed;
        }
        return 0;
    }

    /// <summary>
    /// Concatenates the contents of the segments of a constructed string in two passes. The first
    /// pass sums the segment lengths to size the buffer, and the second copies each segment's
    /// contents in order. Each segment's tag byte is stepped over without being checked. Example:
    /// contents 04 03 AA BB CC 04 03 DD EE FF with maxSize 10 yield AA BB CC DD EE FF.
    /// </summary>
    private static void DdecConstructCopy (Pointer pData, int maxSize, out byte[] outBuf) {
            int tlen = 0;
            int lpos = pData._pos;
            while((pData._pos - lpos) < maxSize) {
                pData.Next();
                int clen = DdecGetObjLen(pData);
                tlen += clen;
                pData.Next(clen);
            }
            outBuf = new byte[tlen];
            tlen = 0;
            pData.SetPosition(lpos);
            while((pData._pos - lpos) < maxSize) {
                pData.Next();
                int clen = DdecGetObjLen(pData);
                pData.CopyTo(outBuf, tlen, clen);
                tlen += clen;
                pData.Next(clen);
            }

        }

    public static int DerGetElementPtr(byte[] Der, string tpl, out Pointer dataPtr, out int dataSize) {
            Pointer pt = new Pointer(Der);
            return DerGetElementPtr(pt, tpl, out dataPtr, out dataSize);
        }
        /// <summary>
        /// Walks the template over a clone, so the caller's pointer never moves. MaxDP starts at
        /// the end of the outer element when its size is known, and otherwise is unbounded.
        /// Example: on 30 06 02 01 05 04 01 FF, "SiQ" enters the SEQUENCE, skips the INTEGER and
        /// returns the pointer at offset 7 with size 1. "Si" would instead return the INTEGER
        /// element at offset 2 with size 3.
        /// </summary>
        public static int DerGetElementPtr(Pointer Der, string tpl, out Pointer dataPtr, out int dataSize) {
            int MaxDP = int.MaxValue;
            int perr = 0;

            Pointer Der2 = Der.ClonePos(0);
            dataPtr = Der2;
            dataSize = 0;
            if(Der.isNULL)
                return derrOutOfBounds;

            int skv = DerGetTotalSize(Der2);
            if(skv > 0)
                MaxDP = Der2._pos + skv;
            int i = 0;
            while(true) {
                while((i < tpl.Length) && (tpl[i] == ' ')) i++;
                // Checked before every command, so a template that asks for more children than
                // remain fails with derrOutOfBounds.
                if(Der2._pos >= MaxDP)
                    return derrOutOfBounds;
                bool opt = false;
                if ((i < tpl.Length) && (tpl[i] == 'o')) {
                    opt = true;
                    i++;
                }
                char c = tpl[i];
                i++;
                int cNN = -1;
                switch(c) {
                    case 'E':
                    case 'Y':
                    case 'e':
                    case 'y':
                    case 'x':
                        // Trailing digits give a tag number or a skip count, for example "E0" or
                        // "x2". Without digits cNN stays -1, which means any number for E/e.
                        while((i < tpl.Length) && (tpl[i] >= '0') && (tpl[i] <= '9')) {
                            if(cNN == -1) cNN=0;
                            cNN = cNN * 10 + ((byte)(tpl[i] -'0'));
                            i++;
                        }
                        break;
                    case 'G':
                    case 'Q':
                        // An '=' after G or Q is accepted and ignored.
                        if((i < tpl.Length) && (tpl[i] == '=')) i++;
                        break;
                }
                if((c == 'f') || ( c == 'a') || (c == 'j') || (c == 'F')) {
                    if((perr = DdecFindRdnSet(Der2, c, ref i, tpl, ref MaxDP)) != 0)
                        return perr;
                    // When the attribute search is the last command, the result is the value that
                    // follows the OID, sized up to the end of the matched child.
                    if (i == tpl.Length) {
                        dataPtr = Der2;
                        dataSize = MaxDP - Der2._pos;
                        return 0;
                    }
                    continue;
                }
                if(i == tpl.Length) {
                    return DdecGetPtr(Der2, c, cNN, out dataPtr, out dataSize, MaxDP);
                }
                if((c >= 'A') && (c <= 'Z'))
                    perr = DdecEnter(Der2, c, cNN, ref MaxDP);
                else
                    perr = DdecSkip(Der2, c, cNN, opt, MaxDP);
                if (perr!=0) return perr;
            }
        }

        /// <summary>
        /// Calls Event with the context for each child found by the template. No children counts as
        /// success, and the delegate's return value is ignored.
        /// </summary>
        private static int DerEnumElements (byte[] Der, string tplin, OnDerElementEvent Event, Pointer context) {
            int err;
            DerSearchRec rec;
            err = DerFindFirstElement(Der, tplin, out rec);
            if(err == derrNoMoreData)
                return 0;
            if(err != 0)
                return err;
            while(err == 0) {
                if (Event != null) Event(context, rec.der);
                err = DerFindNextElement(ref rec);
            }
            return 0;
        }

        /// <summary>
        /// Locates the container, whose end becomes the search bound _p2. A template ending in an
        /// uppercase letter puts der on the first child. size starts at 0 so that the first
        /// DerFindNextElement does not advance.
        /// </summary>
        public static int DerFindElementInit (Pointer Der, string tplin, out DerSearchRec searchRec) {
            searchRec = new DerSearchRec();
            Pointer dataPtr;
            int dataSize;
            int err = DerGetElementPtr(Der, tplin, out dataPtr, out dataSize);
            if (err != 0) return err;
            searchRec.der = dataPtr;
            searchRec._p2 = dataPtr.ClonePos(dataSize);
            searchRec.size = 0;
            return 0;
        }

        public static int DerFindElementInit (byte[] Der, string tplin, out DerSearchRec searchRec) {
            return DerFindElementInit(new Pointer(Der), tplin, out searchRec);
        }

        public static int DerFindFirstElement (Pointer Der, string tplin, out DerSearchRec searchRec) {
            int err = DerFindElementInit(Der, tplin, out searchRec);
            if (err != 0) return err;
            return DerFindNextElement(ref searchRec);
        }

        public static int DerFindFirstElement (byte[] Der, string tplin, out DerSearchRec searchRec) {
            return DerFindFirstElement(new Pointer(Der), tplin, out searchRec);
        }

        /// <summary>
        /// Moves der past the previous element, then stops at the bound or at a zero tag byte
        /// (end-of-contents). Otherwise it records the current child's total size for the next
        /// call. der is moved in place, so rec.der always points at the current child.
        /// </summary>
        public static int DerFindNextElement (ref DerSearchRec searchRec) {
            if(searchRec.der == null) return derrOutOfBounds;
            searchRec.der.Next(searchRec.size);
            if(searchRec.der._pos >= searchRec._p2._pos) return derrNoMoreData;
            if(searchRec.der.Current==0) return derrNoMoreData;
            searchRec.size = DerGetTotalSize(searchRec.der);
            return 0;
        }

        public static int DerGetElementBuf (byte[] Der, string tplin, out byte[] OutBuf) {
            return DerGetElementBuf(new Pointer(Der), tplin, out OutBuf);
        }

        /// <summary>
        /// Copies the located bytes. A constructed string reported as derrConstructed is flattened
        /// into one buffer and returned as success. On any other error OutBuf stays null.
        /// </summary>
        public static int DerGetElementBuf (Pointer Der, string tplin, out byte[] OutBuf) {
            OutBuf = null;
            int ef = DerGetElementPtr(Der, tplin, out Pointer dataPtr, out int dataSize);
            if(ef == derrConstructed) {
                DdecConstructCopy(dataPtr, dataSize, out OutBuf);
                return 0;
            }
            if(ef != 0)
                return ef;
            OutBuf = dataPtr.Copy(dataSize);
            return ef;
        }

        public static int DerGetElementForward (byte[] Der, string tpl, out byte[] Value) {
            return DerGetElementBuf(Der, tpl, out Value);
        }

        public static int DerGetElementReverse (byte[] Der, string tpl, out byte[] Value) {
            return DerGetElementReverse(new Pointer(Der), tpl, out Value);
        }

        /// <summary>
        /// Returns the contents in reversed byte order, for example 01 00 becomes 00 01.
        /// DerGetElementOctets and DerGetElementBitstring use this order, while
        /// DerGetElementOctetsLSB and DerGetElementForward keep the stored order.
        /// </summary>
        public static int DerGetElementReverse (Pointer Der, string tpl, out byte[] Value) {
            int e1 = DerGetElementBuf(Der, tpl, out Value);
            if(e1 != 0) return e1;
            Array.Reverse(Value);
            return 0;
        }

        public static int DerGetElementOctetsLSB (byte[] Der, string tpl, out byte[] Value) {
            return DerGetElementForward(Der, tpl, out Value);
        }

        public static int DerGetElementOctets (byte[] Der, string tpl, out byte[] Value) {
            return DerGetElementReverse(Der, tpl, out Value);
        }

        public static int DerGetElementBitstring (byte[] Der, string tpl, out byte[] Value) {
            return DerGetElementReverse(Der, tpl, out Value);
        }

        public static int DerGetElementOid (byte[] Der, string tpl, out string oidStr) {
            return DerGetElementOid(new Pointer(Der), tpl, out oidStr);
        }

        /// <summary>
        /// Expects a template ending in 'D', so that dataPtr points at the OID contents. Each arc
        /// accumulates 7 bits per byte while the high bit is set. The first arc is split into nv/40
        /// and nv%40. Example: 2A 86 48 gives 42, which becomes "1.2", then 6*128+72 = 840, giving
        /// "1.2.840".
        /// </summary>
        public static int DerGetElementOid (Pointer Der, string tpl, out string oidStr) {
            oidStr = string.Empty;
            Pointer dataPtr;
            int dataSize;
            int e1 = DerGetElementPtr(Der, tpl, out dataPtr, out dataSize);
            if(e1 != 0) return e1;
            if(dataSize < 1)
                return derrInvalidValue;
            int ix = 0;
            while(ix < dataSize) {
                int nv = 0;
                do {
                    nv = (nv << 7) + (dataPtr.Get(ix) & 127);
                    ix++;
                } while((dataPtr.Get(ix - 1) & 128) != 0);
                if(oidStr == string.Empty) {
                    oidStr += (char)(nv / 40 + ('0'));
                    nv %= 40;
                }
                oidStr = oidStr + "." + nv.ToString();
            }
            return 0;
        }

        public static int DerGetElementBigInt (byte[] Der, string tpl, ref byte[] Value) {
            return DerGetElementBigInt(new Pointer(Der), tpl, ref Value);
        }

        /// <summary>
        /// Loads an INTEGER into the caller-sized Value as little-endian, sign-extended to
        /// Value.Length. Extra high bytes are allowed only when they equal the sign fill. Examples:
        /// 00 FF in 4 bytes gives FF 00 00 00 (255); FF gives FF FF FF FF (-1); 01 00 00 00 00 in 4
        /// bytes fails with derrElementTooLong.
        /// </summary>
        public static int DerGetElementBigInt (Pointer Der, string tpl, ref byte[] Value) {
            byte f;
            int e1 = DerGetElementReverse(Der, tpl, out byte[] p);
            if(e1 != 0) return e1;
            f = 0;
            if((p[p.Length-1] & 0x80) != 0)
                f = 0xFF;
            for(int i = 0; i < Value.Length; i++)
                Value[i] = f;
            int n = p.Length;
            while(n > Value.Length) {
                if(p[n-1] != f)
                    return derrElementTooLong;
                n--;
            }
            Array.Copy(p, Value, n);
            return 0;
        }

        public static int DerGetElementInt (byte[] Der, string tpl, out int Value) {
            return DerGetElementInt(new Pointer(Der), tpl, out Value);
        }

        /// <summary>
        /// Reads four little-endian bytes, so values from -2^31 to 2^31-1 fit.
        /// </summary>
        public static int DerGetElementInt (Pointer Der, string tpl, out int Value) {
            byte[] p = new byte[4];
            Value = 0;
            int e1 = DerGetElementBigInt(Der, tpl, ref p);
            if(e1 == 0)
                Value = (p[3] << 24) + (p[2] << 16) + (p[1] << 8) + p[0];
            return e1;
        }

        /// <summary>
        /// Negative INTEGERs are sign-extended before conversion, so -1 comes back as
        /// ulong.MaxValue.
        /// </summary>
        public static int DerGetElementInt (byte[] Der, string tpl, out ulong Value) {
            byte[] p = new byte[8];
            Value = 0;
            int e1 = DerGetElementBigInt(Der, tpl, ref p);
            if(e1==0) {
                ulong u;
                u = ((ulong)p[3] << 24) + ((ulong)p[2] << 16) + ((ulong)p[1] << 8) + p[0];
                u += ((ulong)p[4] << 32) + ((ulong)p[5] << 40) + ((ulong)p[6] << 48) + ((ulong)p[7] << 56);
                Value = u;
            }
            return e1;
        }

        public static int DerGetElementBool (byte[] Der, string tpl, out bool Value) {
            return DerGetElementBool(new Pointer(Der), tpl, out Value);
        }

        /// <summary>
        /// True when the first content byte is nonzero.
        /// </summary>
        public static int DerGetElementBool (Pointer Der, string tpl, out bool Value) {
            Value = false;
            int esrc = DerGetElementBuf(Der, tpl, out byte[] f);
            if(esrc == 0)
                Value = (f[0] != 0);
            return esrc;
        }

        public static int DerGetElementNull (byte[] Der, string tpl) {
            return DerGetElementNull(new Pointer(Der), tpl);
        }

        /// <summary>
        /// Succeeds only when the path resolves and the last tag matches; the located bytes are
        /// discarded.
        /// </summary>
        public static int DerGetElementNull (Pointer Der, string tpl) {
            return DerGetElementPtr(Der, tpl, out Pointer _, out int _);
        }

        public static int DerGetElementStr (byte[] Der, string tpl, out string strUtf8) {
            return DerGetElementStr(new Pointer(Der), tpl, out strUtf8);
        }

        /// <summary>
        /// Expects contents (an uppercase final command) and recovers the tag through DdecPickTag.
        /// BMPString (0x1E) is decoded as UTF-16 big-endian, and every other tag is decoded as
        /// UTF-8.
        /// </summary>
        public static int DerGetElementStr (Pointer Der, string tpl, out string strUtf8) {
            strUtf8 = string.Empty;
            Pointer dataPtr;
            int dataSize;
            int e1;
            e1 = DerGetElementPtr(Der, tpl, out dataPtr, out dataSize);
            if(e1 != 0) return e1;
            byte tag = DdecPickTag(dataPtr, dataSize);
            byte[] outstr = dataPtr.Copy(dataSize);
            if(tag != 0x1E) {    // utf8String
                strUtf8 = System.Text.Encoding.UTF8.GetString(outstr, 0, outstr.Length);
                return 0;
            }
            if(tag == 0x1E) { // bmpString
                strUtf8 = System.Text.Encoding.BigEndianUnicode.GetString(outstr, 0, outstr.Length);
                return 0;
            }
            return derrInvalidType;
        }

        public static int DerGetElementTime (byte[] Der, string tpl, out DateTime Value) {
            return DerGetElementTime(new Pointer(Der), tpl, out Value);
        }

        /// <summary>
        /// Turns ASCII digits into values by subtracting '0' in place. More than 13 characters is
        /// read as a four-digit year, as in GeneralizedTime YYYYMMDDHHMMSSZ. Otherwise it is read
        /// as a UTCTime two-digit year, with 2000 added below 50 and 1900 added from 50 up. Seconds
        /// must be present. Anything after the seconds, such as Z or a fraction, is ignored, and
        /// the result is marked UTC.
        /// </summary>
        public static int DerGetElementTime (Pointer Der, string tpl, out DateTime Value) {
            Value = DateTime.MinValue;
            int e1;
            e1 = DerGetElementBuf(Der, tpl, out byte[] blk);
            if(e1 != 0) return e1;
            int pp, d, mon, h, M, s;
            for(pp = 0; pp < blk.Length; pp++)
                blk[pp] -= 48;
            Pointer p = new Pointer(blk);
            int y = p.Current;
            p.Next();
            y = y * 10 + p.Current;
            p.Next();
            if(blk.Length > 13) {
                y = y * 10 + p.Current;
                p.Next();
                y = y * 10 + p.Current;
                p.Next();
            } else {
                y += y >= 50 ? 1900 : 2000;
            }
            mon = p.Current;
            p.Next();
            mon = mon * 10 + p.Current;
            p.Next();
            d = p.Current;
            p.Next();
            d = d * 10 + p.Current;
            p.Next();
            h = p.Current;
            p.Next();
            h = h * 10 + p.Current;
            p.Next();
            M = p.Current;
            p.Next();
            M = M * 10 + p.Current;
            p.Next();
            s = p.Current;
            p.Next();
            s = s * 10 + p.Current;
            Value = new DateTime(y, mon, d, h, M, s, DateTimeKind.Utc);
            return 0;
        }
        #region Helper funcs - try version

        /// <summary>
        /// These wrappers swallow the error code: Buf and Oid return null on failure, and Int
        /// returns 0, which cannot be told apart from a real zero.
        /// </summary>
        public static byte[] TryGetElementBuf (byte[] Der, string tplin) {
            DerGetElementBuf(new Pointer(Der), tplin, out byte[] b);
            return b;
        }

        public static byte[] TryGetElementBuf(Pointer Der, string tplin) {
            DerGetElementBuf(Der, tplin, out byte[] outBuf);
            return outBuf;
        }

        public static string TryGetElementOid (byte[] Der, string tpl) {
            if (DerGetElementOid(new Pointer(Der), tpl, out string s) != 0) s = null;
            return s;
        }

        public static string TryGetElementOid (Pointer Der, string tpl) {
            if (DerGetElementOid(Der, tpl, out string s) != 0) s = null;
            return s;
        }

        public static int TryGetElementInt (byte[] Der, string tpl) {
            if (DerGetElementInt(new Pointer(Der), tpl, out int i) != 0) i = 0;
            return i;
        }
        public static int TryGetElementInt (Pointer Der, string tpl) {
            if(DerGetElementInt(Der, tpl, out int i) != 0) i = 0;
            return i;
        }
        #endregion



        /// <summary>
        /// Iteration state: der is the current child and is moved in place, _p2 marks the end of
        /// the container, and size is the total size of the current child.
        /// </summary>
        public class DerSearchRec {
            public Pointer der;
            public Pointer _p2;
            public int size;

        }
        #endregion


        /// <summary>
        /// Callback invoked by DerEnumElements for each child, with the caller's context. Its bool
        /// result is not used.
        /// </summary>
        internal delegate bool OnDerElementEvent(Pointer context, Pointer der);

    }

}
