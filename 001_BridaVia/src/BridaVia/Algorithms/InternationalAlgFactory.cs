using System;
using System.Security.Cryptography;
using BridaVia.PrivateKeys;

namespace BridaVia.Algorithms {

/// <summary>
/// Maps object identifiers to concrete algorithm objects. Each method handles the OIDs it lists and
/// passes every other request to the base factory.
/// </summary>
public class InternationalAlgFactory : CryptolibAlgFactory {
/**
 * 
 * @param oid object identifier of algorithm that shall be instantiated
 * @param param parameters of algorithm that shall be instantiated, typically null
 * @return raw algorithm that shall be instantiated
 */
public override MessageDigestAlg getDigestAlg(string oid, byte[] param, Certificate cert) {
    // OIDs are matched by exact string equality, so a null oid throws, and an OID with any extra
    // arc misses every branch.
    if (oid.Equals("1.3.14.3.2.26")) {
        // The last argument is 64 for SHA-1, SHA-256 and MD5 and 128 for SHA-384 and SHA-512,
        // which is each hash's block length in bytes.
        return new MessageDigestCSP(oid, System.Security.Cryptography.SHA1.Create(), 64);
    } else if (oid.Equals("2.16.840.1.101.3.4.2.4")) {
        // Returning null ends the lookup without asking the base factory. Every verifier branch
        // below that requests this OID then returns null as well.
        return null;
    } else if (oid.Equals("2.16.840.1.101.3.4.2.1")) {
        return new MessageDigestCSP(oid, System.Security.Cryptography.SHA256.Create(), 64);
    } else if (oid.Equals("2.16.840.1.101.3.4.2.2")) {
        return new MessageDigestCSP(oid, System.Security.Cryptography.SHA384.Create(), 128);
    } else if (oid.Equals("2.16.840.1.101.3.4.2.3")) {
        return new MessageDigestCSP(oid, System.Security.Cryptography.SHA512.Create(), 128);
    } else if (oid.Equals("1.2.840.113549.2.5")) {
        return new MessageDigestCSP(oid, System.Security.Cryptography.MD5.Create(), 64);
    } else if (oid.Equals("2.16.840.1.101.3.4.2.7")) {
        return new MessageDigestSha3(224);
    } else if (oid.Equals("2.16.840.1.101.3.4.2.8")) {
        return new MessageDigestSha3(256);
    } else if (oid.Equals("2.16.840.1.101.3.4.2.9")) {
        return new MessageDigestSha3(384);
    } else if (oid.Equals("2.16.840.1.101.3.4.2.10")) {
        return new MessageDigestSha3(512);
    } 
    return base.getDigestAlg(oid, param, cert);
}

/**
 * 
 * @param digestOid object identifier of digest algorithm, <code>null</code> if not needed by the signing scheme
 * @param digestParams parameters of digest algorithm, <code>null</code> if not needed by the signing scheme
 * @param sgOid object identifier of signing algorithm, shall not be <code>null</code>
 * @param sgParams parameters of signing algorithm, <code>null</code> if signing scheme has no parameters
 * @param cert certificate corresponding to message verification, shall not be <code>null</code>.
 * @return raw message verifier that shall be instantiated
 */
public override MessageVerifierAlg getVerifierAlg(string digestOid, byte[] digestParams, string sgOid, byte[] sgParams, Certificate cert) {
    // sgOid must not be null. Branches that pass digestOid through use the caller's digest. All
    // the others fix the digest by sgOid and ignore digestOid and digestParams.
    if (sgOid.Equals("1.2.840.113549.1.1.1")) {
	MessageDigestAlg mdAlg = getDigestAlg(digestOid, digestParams, cert);
	// If no digest can be built, the lookup returns null instead of falling back to the base
	// factory.
	if (mdAlg == null) return null;
	return new MessageVerifierRsa15(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.113549.1.1.5") || sgOid.Equals("1.3.14.3.2.29")) {
	MessageDigestAlg mdAlg = getDigestAlg("1.3.14.3.2.26", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsa15(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.113549.1.1.10")) {
	return new MessageVerifierRsaXPss(sgOid, sgParams, cert, null, this);
    } else if (sgOid.Equals("1.2.840.113549.1.1.11")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.1", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsa15(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.113549.1.1.12")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.2", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsa15(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.113549.1.1.13")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.3", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsa15(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.113549.1.1.14")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.4", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsa15(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.113549.1.1.4") || sgOid.Equals("1.3.14.3.2.3")) {
	MessageDigestAlg mdAlg = getDigestAlg("1.2.840.113549.2.5", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsa15(sgOid, sgParams, cert, mdAlg);

    } else if (sgOid.Equals("1.2.840.10045.2.1") || sgOid.Equals("1.2.840.10045.4.3")) {
	MessageDigestAlg mdAlg = getDigestAlg(digestOid, digestParams, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.10045.4.1")) {
	MessageDigestAlg mdAlg = getDigestAlg("1.3.14.3.2.26", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.10045.4.3.1")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.4", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.10045.4.3.2")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.1", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.10045.4.3.3")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.2", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("1.2.840.10045.4.3.4")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.3", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);

    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.9")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.7", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.10")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.8", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.11")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.9", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.12")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.10", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierEcdsa(sgOid, sgParams, cert, mdAlg);
    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.13")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.7", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsaXPss(sgOid, sgParams, cert, mdAlg, this);
    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.14")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.8", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsaXPss(sgOid, sgParams, cert, mdAlg, this);
    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.15")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.9", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsaXPss(sgOid, sgParams, cert, mdAlg, this);
    } else if (sgOid.Equals("2.16.840.1.101.3.4.3.16")) {
	MessageDigestAlg mdAlg = getDigestAlg("2.16.840.1.101.3.4.2.10", null, cert);
	if (mdAlg == null) return null;
	return new MessageVerifierRsaXPss(sgOid, sgParams, cert, mdAlg, this);
    }
    
    return base.getVerifierAlg(digestOid, digestParams, sgOid, sgParams, cert);
}

/**
 * 
 * @param oid object identifier of algorithm that shall be instantiated
 * @param param parameters of algorithm that shall be instantiated, typically null
 * @param keyOctets key value encoded as octed string, if <code>null</code> the key is generated
 * @return raw algorithm that shall be instantiated
 */
public override MessageDigestAlg getHmacAlg(string oid, byte[] param, byte[] keyOctets) {
    // HMAC OIDs are rewritten to the OID of their underlying digest, so the base factory receives
    // a digest OID. Unlisted OIDs pass through unchanged.
    if (oid.Equals("1.2.840.113549.2.7") || oid.Equals("1.3.6.1.5.5.8.1.2")) {
	oid = "1.3.14.3.2.26";
    } else if (oid.Equals("1.2.840.113549.2.9")) {
	oid = "2.16.840.1.101.3.4.2.1";
    } else if (oid.Equals("1.2.840.113549.2.10")) {
	oid = "2.16.840.1.101.3.4.2.2";
    } else if (oid.Equals("1.2.840.113549.2.11")) {
	oid = "2.16.840.1.101.3.4.2.3";
    } else if (oid.Equals("1.2.840.113549.2.8")) {
	oid = "2.16.840.1.101.3.4.2.4";
    } else if (oid.Equals("1.3.6.1.5.5.8.1.1")) {
	oid = "1.2.840.113549.2.5";
    } else if (oid.Equals("2.16.840.1.101.3.4.2.13")) {
	oid = "2.16.840.1.101.3.4.2.7";
    } else if (oid.Equals("2.16.840.1.101.3.4.2.14")) {
	oid = "2.16.840.1.101.3.4.2.8";
    } else if (oid.Equals("2.16.840.1.101.3.4.2.15")) {
	oid = "2.16.840.1.101.3.4.2.9";
    } else if (oid.Equals("2.16.840.1.101.3.4.2.16")) {
	oid = "2.16.840.1.101.3.4.2.10";
    }

    return base.getHmacAlg(oid, param, keyOctets);
}

/**
 * 
 * @param oid object identifier of algorithm that shall be instantiated
 * @param param parameters of algorithm that shall be instantiated, typically null
 * @param keyOctets key value encoded as octed string, if <code>null</code> the key is generated
 * @return raw algorithm that shall be instantiated
 */
public override MessageDigestAlg getMacingAlg(string oid, byte[] param, byte[] keyOctets) {
    // Nk is the key length in bits. EndsWith looks at the whole string, so ".2" does not match
    // "...1.22", whose last three characters are ".22".
    int Nk = 0;
    if (oid.StartsWith("2.16.840.1.101.3.4.1.")) {
	if (oid.EndsWith(".2")) Nk = 128;
	if (oid.EndsWith(".22")) Nk = 192;
	if (oid.EndsWith(".42")) Nk = 256;
    }
    if (oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {
	if (oid.EndsWith(".2")) Nk = 128;
	if (oid.EndsWith(".3")) Nk = 192;
	if (oid.EndsWith(".4")) Nk = 256;
    }
    // Any key length found here takes the CMAC route, so the suffixes below are reached only while
    // Nk is still 0. The 0x1F0 mask leaves 128, 192 and 256 unchanged.
    if (Nk != 0) {
	MacingAesCMAC alg = new MacingAesCMAC(Nk & 0x1F0, 8, param, keyOctets);
	return alg;
    }

    // ".1/p1" and ".1/p7" do not end with ".1", so each suffix reaches only its own branch.
    if (oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {
	if (oid.EndsWith(".1")) {
	    return new MacingDes3SMAC(16, 8, 0, param, keyOctets);
	} else if (oid.EndsWith(".1/p1")) {
	    return new MacingDes3SMAC(16, 8, 1, param, keyOctets);
	} else if (oid.EndsWith(".1/p7")) {
	    return new MacingDes3SMAC(16, 8, 7, param, keyOctets);
	}
    }

    return base.getMacingAlg(oid, param, keyOctets);
}

/**
 * 
 * @param oid object identifier of algorithm that shall be instantiated
 * @param param parameters of algorithm that shall be instantiated, typically null
 * @param keyOctets key value to be used, if <code>null</code> the key is generated
 * @return raw algorithm that shall be instantiated
 */
public override ContentEncryptionAlg getEncryptionAlg(string oid, byte[] param, byte[] keyOctets) {

    // This is a cheap character prefilter ahead of the exact matches. The oid must have at least
    // three characters here, and six for the third block, or indexing throws
    // IndexOutOfRangeException.
    if(oid[0] == '2' && oid[2] == '1' || oid[0] == '0' && oid[2] == '4') { // 2.16.840.1.101.3.4.1.*
      int Nk = 0;
      int AIK = 7;
      if (oid.Equals("2.16.840.1.101.3.4.1.1")) {
        // Nk packs key bits and the trailing arc together. For example, 192 | 4 = 196, where Nk &
        // 0x1F0 = 192 bits (a 24-byte key) and Nk & 7 = 4.
        Nk = 128 | 1;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.2")) {
        Nk = 128 | 2;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.4")) {
        Nk = 128 | 4;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.21")) {
        Nk = 192 | 1;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.22")) {
        Nk = 192 | 2;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.24")) {
        Nk = 192 | 4;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.41")) {
        Nk = 256 | 1;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.42")) {
        Nk = 256 | 2;
      } else if (oid.Equals("2.16.840.1.101.3.4.1.44")) {
        Nk = 256 | 4;
      }
      // This is reached only when no exact OID matched. This family sets AIK to 0 instead of 7 and
      // always uses a low value of 2.
      if(Nk == 0 && oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {
        AIK = 0;
        if (oid.EndsWith(".2")) {
          Nk = 128 | 2;
        } else if (oid.EndsWith(".3")) {
          Nk = 192 | 2;
        } else if (oid.EndsWith(".4")) {
          Nk = 256 | 2;
        }
      }
      if(Nk > 0) {
        // && binds tighter than ||. Fresh parameters are made when both key and parameters are
        // absent, or when param is the GENERATE array itself. == compares array references, so a
        // copy with equal content does not count.
        if (keyOctets == null && param == null || param == CryptoAlgorithmFactory.GENERATE) {
	    // generateRandom fills all 18 bytes. The first two are then overwritten with an OCTET
	    // STRING header (tag 4, length 16), which leaves 16 random content bytes.
	    param = new byte[18];
	    generateRandom(param);
	    param[0] = 4;
	    param[1] = 16;
        }
        byte[] keyValue = null;
	if (keyOctets == null) { 
            // This is the key length in bytes. For example, (130 & 0x1F0) / 8 = 16.
            keyValue = new byte[(Nk & 0x1F0) / 8];
	    generateRandom(keyValue);
	    keyOctets = keyValue;
        }

	ContentEncryptionAlg alg = new ContentEncryptionAes(Nk & 0x1F0, Nk & 7, AIK, param, keyOctets);
	// Only a key generated here is zeroed; a caller's keyOctets is left as it is. Anything the
	// constructor needs from keyValue has to be taken during construction.
	if (keyValue != null) System.Array.Clear(keyValue, 0, keyValue.Length);
	return alg;
      }
    }
    // An OID starting with 0.4 can reach this block after missing in the block above. Nk here
    // counts bytes, not bits.
    if(oid[0] == '1' || oid[0] == '0' && oid[2] == '4') {
      int Nk = 0;
      int AIK = 7;
      if (oid.Equals("1.3.14.3.2.7") || oid.Equals("1.3.36.3.1.1.2.1")) {
        // Key lengths in bytes: 64/8 = 8, 192/8 = 24, 128/8 = 16.
        Nk = 64/8;
      }
      if (oid.Equals("1.2.840.113549.3.7") || oid.Equals("1.3.36.3.1.3.2.1")) {
        Nk = 192/8;
      }
      if (oid.Equals("1.2.840.113549.1.12.1.3")) {
        Nk = 192/8;
      } else if (oid.Equals("1.2.840.113549.1.12.1.4")) {
        Nk = 128/8;
      }
      if(Nk == 0 && oid.StartsWith("0.4.0.127.0.7.2.2.4.")) {
        AIK = 0;
        if (oid.EndsWith(".1")) {
          Nk = 128/8;
        }
      }
      if(Nk > 0) {
        if (keyOctets == null && param == null || param == CryptoAlgorithmFactory.GENERATE) {
	    // This uses the same layout as the block above with 8 content bytes: 10 = 2 header bytes +
	    // 8 random bytes.
	    param = new byte[10];
	    generateRandom(param);
	    param[0] = 4; // TAG_OCTETSTRING
	    param[1] = 8;
        }
        byte[] keyValue = null;
	if (keyOctets == null) { 
            keyValue = new byte[Nk];
	    generateRandom(keyValue);
	    keyOctets = keyValue;
        }

	ContentEncryptionAlg alg = new ContentEncryptionDesRc2(0, Nk, 2, AIK, param, keyOctets);
	if (keyValue != null) System.Array.Clear(keyValue, 0, keyValue.Length);
	return alg;
      }
    }
    // Index 5 is '4' for any OID beginning with "1.2.840". Only the three exact matches below act
    // on it.
    if(oid[5] == '4') { // [05]       1.2.840.113549.3.2 ...
      // KV keeps the key length in bytes in its low byte and 2 in its second byte. For example, 16
      // | (2 << 8) = 528, and 528 & 255 = 16.
      int KV = 0;
      if (oid.Equals("1.2.840.113549.1.12.1.5")) {
        KV = 16 | (2 << 8);
      } else if (oid.Equals("1.2.840.113549.1.12.1.6")) {
        KV =  5 | (2 << 8);
      } else if (oid.Equals("1.2.840.113549.3.2")) {
        KV =  2 << 8;
      }
      if(KV > 0) {
	byte[] buf;

        if(keyOctets == null && param == null || param == CryptoAlgorithmFactory.GENERATE) {
          // Generating parameters also forces a 16-byte key, whichever of the three OIDs matched.
          KV = 16 | (2 << 8);
	  buf = new byte[8];
	  generateRandom(buf);
          // The result is a 15-byte SEQUENCE: header 48, 13 (13 = 15 - 2); INTEGER 2, 1, 58; then
          // OCTET STRING 4, 8, followed by the random bytes copied to offset 7 (7 + 8 = 15).
          param = new byte[15];
	  Array.Copy(buf, 0, param, 7, 8);
	  param[0] = 48; // TAG_SEQUENCE
	  param[1] = 13;
	  param[2] = 2; // TAG_INTEGER
	  param[3] = 1;
	  param[4] = 58;
	  param[5] = 4; // TAG_OCTETSTRING
	  param[6] = 8;
        }

        byte[] keyValue = null;
	if (keyOctets == null) { 
            keyValue = new byte[(KV & 255)];
	    generateRandom(keyValue);
	    keyOctets = keyValue;
        }

	if((KV & (255 << 8)) == (2 << 8)) { 
            ContentEncryptionAlg alg = new ContentEncryptionDesRc2(2, KV & 255, 2, 7, param, keyOctets);
	    if (keyValue != null) System.Array.Clear(keyValue, 0, keyValue.Length);
	    return alg;
        }
      }
    }

  return base.getEncryptionAlg(oid, param, keyOctets);
}

/**
 * 
 * @param encSchema encryption schema of key wrapping - one of the <code>ENC_SCHEMA_xxx</code> constants.
 *        It can be <code>ENC_SCHEMA_AUTO</code> if no encryption schema can be specified. 
 * @param cert certificate of intended recipient as containing the public key to be used and 
 *        algorithm parameters in some cases
 * @param contentEncAlgOid object identifier of the target content encryption algorithm. 
 *        It can be <code>null</code> for target content encryption algorithm is not known
 * @return raw key wrapping algorithm that shall be instantiated
 */
public override KeyWrapAlg getWrapAlg(int encSchema, Certificate cert, string contentEncAlgOid) {
  
  // cert must not be null. Only the recipient's public-key algorithm OID chooses the wrap.
  string pkAlgOid = cert.getPublicKeyAlgOid();
  if (pkAlgOid.Equals("1.2.840.113549.1.1.1")) {
    return new KeyWrapRsa15(encSchema, cert, this);
  }
  if (pkAlgOid.Equals("1.2.840.10045.2.1")) {
    byte[] keyParams = { 0x30, 11, 0x06, 9, 
	      0x60, (byte)0x86, (0x48), 0x01, (0x65), 0x03, 0x04, 0x01, 0x2D};
    // Under the rule in getSymmetricWrappingAlg, this KDF OID ends in ".1" and so selects digest
    // 2.16.840.1.101.3.4.2.1.
    return new KeyWrapEcdh(encSchema, "1.3.132.1.11.1", keyParams, cert, this);
  }

  return base.getWrapAlg(encSchema, cert, contentEncAlgOid);
}

/**
 * return key based on parsed password with stronger algorithm
 * @param password password to convert to key
 * @param oid oid of payload encryption algorithm to use in this factory
 * @param param parameters of algorithm that shall be instantiated, typically null
 * @return raw algorithm that shall be instantiated
 */
public override PasswordBasedAlg getPasswordBasedAlg(string password, string oid, byte[] param) {
    // The bounds are string comparisons, not numeric arcs, so longer OIDs with the same prefix,
    // such as ...12.1.10, also fall inside. Every OID in the range uses the SHA-1 digest.
    if (oid.CompareTo("1.2.840.113549.1.12.1.1") >= 0 &&
	    oid.CompareTo("1.2.840.113549.1.12.1.6") <= 0) {
	byte[] salt;
	// Salt and iteration count are read from param, so param must hold both.
	Ddec.DerGetElementBuf(param, "SosQ", out salt);
	int iterations;
	Ddec.DerGetElementInt(param, "SosqI", out iterations);
	MessageDigestAlg alg = getDigestAlg("1.3.14.3.2.26", null, null);
	return new PasswordBasedPBES1(password, oid, alg, salt, iterations, this);
    } 
    return base.getPasswordBasedAlg(password, oid, param);
}

/**
 * return key based on parsed password
 * @param password password to convert to key
 * @param oid oid of forth encryption algorithm
 * @param salt byte array with salt
 * @param iterations inr with iterations number
 * @param kdf2PrfOid oid of pbkdf2 prf algorithm
 * @param pbe2EncOid oid of pbe2 encryption algorithm
 * @return raw algorithm that shall be instantiated
 */
public override PasswordBasedAlg getPasswordBasedAlg(String  password,  string oid, byte[] salt, int iterations, string kdf2PrfOid, string pbe2EncOid) {
    // This uses the same OID range and SHA-1 digest as the overload above, with salt and
    // iterations given directly. kdf2PrfOid and pbe2EncOid reach only the base factory.
    if (oid.CompareTo("1.2.840.113549.1.12.1.1") >= 0 &&
	    oid.CompareTo("1.2.840.113549.1.12.1.6") <= 0) {
	MessageDigestAlg alg = getDigestAlg("1.3.14.3.2.26", null, null);
	return new PasswordBasedPBES1(password, oid, alg, salt, iterations, this);
    } 
    return base.getPasswordBasedAlg(password, oid, salt, iterations, kdf2PrfOid, pbe2EncOid);
}


public override PrivateKey getSignerAlg(byte[] pkcs8key, string algOid, int keyLength, byte[] keyParams) {

    // Without an explicit algOid, the OID is read from the PKCS#8 structure. If that also yields
    // null, the key goes to the base factory.
    if (algOid == null) {
      Ddec.DerGetElementOid(pkcs8key, "SiSD", out algOid);
    }
    if(algOid != null && algOid.Equals("1.2.840.113549.1.1.1")) {
      return new PrivateKeyRsaPkcs8(pkcs8key, algOid, keyLength, keyParams, this);
    }
    if(algOid != null && algOid.Equals("1.2.840.10045.2.1")) {
      return new PrivateKeyEcdsaPkcs8(pkcs8key, algOid, keyLength, keyParams, this);
    }
    return base.getSignerAlg(pkcs8key, algOid, keyLength, keyParams);
}


public override SymmetricWrappingAlg getSymmetricWrappingAlg(string kdfOid, byte[] param, byte[] sharedSecret, byte[] commonData, int keyLength) {
    string digAlg = null;
    // The KDF digest comes from kdfOid. In the second family the last character, after a '.',
    // selects it: "1.3.132.1.11.1" ends in '1' and gets 2.16.840.1.101.3.4.2.1. Any other final
    // character or prefix leaves digAlg null and defers to the base factory.
    if (kdfOid.StartsWith("1.3.133.16.840.63.0.")) {
	digAlg = "1.3.14.3.2.26";
    } else if (kdfOid.StartsWith("1.3.132.1.1") && kdfOid[kdfOid.Length-2] == '.') {
	switch (kdfOid[kdfOid.Length-1]) {
	    case '0': digAlg = "2.16.840.1.101.3.4.2.4"; break;
	    case '1': digAlg = "2.16.840.1.101.3.4.2.1"; break;
	    case '2': digAlg = "2.16.840.1.101.3.4.2.2"; break;
	    case '3': digAlg = "2.16.840.1.101.3.4.2.3"; break;
	}
    }
    // The wrap algorithm OID is read from param. Without param, or when that OID is missing, the
    // base factory handles the request.
    if (digAlg != null && param != null) {
	string algOid = Ddec.TryGetElementOid(param, "SD");
	if (algOid != null) {
	    if (algOid.Equals("1.2.840.113549.1.9.16.3.6")) {
		MessageDigestAlg mdAlg = getDigestAlg(digAlg, null, null); // pseudorandom function (prf) for the kdf
		return new SymmetricWrappingDes3(kdfOid, param, sharedSecret, commonData, mdAlg, this);
	    } else {
		int Nk = 0;
		// Key bits follow the wrap OID: .5 gives 128, .25 gives 192 and .45 gives 256. Any other
		// OID falls through to the base factory.
		if (algOid.Equals("2.16.840.1.101.3.4.1.5")) Nk = 128;
		if (algOid.Equals("2.16.840.1.101.3.4.1.25")) Nk = 192;
		if (algOid.Equals("2.16.840.1.101.3.4.1.45")) Nk = 256;
		if (Nk != 0) {
		    MessageDigestAlg mdAlg = getDigestAlg(digAlg, null, null); // pseudorandom function (prf) for the kdf
		    return new SymmetricWrappingAes(kdfOid, param, Nk, sharedSecret, commonData, mdAlg, this);
		}
	    }
	}
   }

    return base.getSymmetricWrappingAlg(kdfOid, param, sharedSecret, commonData, keyLength);
}

}
}
