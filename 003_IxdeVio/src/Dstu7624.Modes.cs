/*
 * Encrypts and decrypts with a block cipher whose 128-, 256- or 512-bit block is held as rows
 * 64-bit words, and runs it in ECB, CBC, CFB, OFB, CTR, padded-CBC and MAC modes. SetBlockLength
 * must run before SetKey, which expands the key into the round-key array K and zeroes the IV; the
 * mode methods then work on caller buffers through encryptBlock and decryptBlock. Most block work
 * goes through the shared state words G. K holds the round keys in either encrypt or decrypt form;
 * emode records which, and switchMode converts them on demand. The iv buffer, syncPos,
 * delayedBytes and ctrFirst carry position between calls, and SetIV resets them.
 */
using System;

namespace IxdeVio {
	public partial class Dstu7624 {
		/// <summary>
		/// Stores the block size as a count of 64-bit words: 128 bits gives 2, 256 gives 4, 512
		/// gives 8. Every loop and copy below is sized from rows, so this must run before SetKey.
		/// </summary>
		public void SetBlockLength(int blockLength) {
			rows = blockLength / 64;
		}

		public void SetKey(int keyLength, byte[] key) {
			// klblEq is true when the key is as long as the block; otherwise the second half of
			// the key is read from KK[rows..].
			klblEq = rows * 64 == keyLength;
			// Round count from key bits: 128 gives 10, 256 gives 10 + 4 = 14, 512 gives 10 + 8 =
			// 18.
			rounds = 10 + (keyLength >> 8) * 4;

			ulong[] KG = new ulong[8];
			ulong[] KK = new ulong[8];

			// KK has room for 512 bits; a shorter key leaves its upper words zero.
			Buffer.BlockCopy(key, 0, KK, 0, keyLength / 8);

			// The state starts with a length-dependent constant in word 0 and zeros elsewhere; a
			// 128-bit block with a 128-bit key gives 2 + 2 + 1 = 5. Three key-mixed rounds then
			// turn it into the intermediate key KG.
			G[0] = (ulong)((keyLength >> 6) + rows + 1);
			Array.Clear(G, 1, G.Length - 1);
			addKey(KK, 0);
			substRorMix();
			// With a double-length key the middle step XORs in the key's second half; with an
			// equal-length key it XORs the same words again.
			if (!klblEq) {
				xorKey(KK, rows);
			} else {
				xorKey(KK, 0);
			}
			substRorMix();
			addKey(KK, 0);
			substRorMix();

			Array.Copy(G, KG, rows);

			// tG holds the value 1 in each 16-bit lane.
			ulong tG = 0x1000100010001;

			// Even round keys are computed directly. r runs up to and including rounds, which is
			// even, so 10 rounds give keys 0, 2, ..., 10. c skips two round-key slots each time,
			// leaving the odd slots for the loop below.
			for (int r = 0, c = 0; r <= rounds; r += 2) {
				setInitialKey(r, KK);

				// KG grows cumulatively while tG doubles only from r = 2 on. Per lane this adds 1,
				// 2, 4, 8 to the original KG for r = 0, 2, 4, 6.
				for (int i = 0; i < rows; i++) {
					KG[i] += tG;
				}
				if (r != 0) {
					tG += tG;
				}

				// The selected key words in G are added to KG, mixed through two rounds around an
				// XOR with KG, and added to KG again; the result becomes round key r.
				addKey(KG, 0);
				substRorMix();
				xorKey(KG, 0);
				substRorMix();
				addKey(KG, 0);

				Array.Copy(G, 0, K, c, rows);
				c += rows * 2;
			}

			// Each odd round key is the preceding even key rotated by bytes. New byte i is old
			// byte (i + 7) mod 16 for 128-bit blocks, (i + 11) mod 32 for 256-bit blocks and (i +
			// 19) mod 64 for 512-bit blocks.
			for (int r = 1, c = rows; r < rounds; r += 2) {
				if (rows == 2) {
					// Word c first receives the old first word, so the next copy can read bytes
					// that wrap past the old key's end. The new second word gets old byte 15
					// followed by old bytes 0..6. The copy into word c must come last, because it
					// overwrites those wrapped bytes.
					K[c] = K[c - 2];
					Buffer.BlockCopy(K, (c - 2) * 8 + 15, K, (c + 1) * 8, 8);
					Buffer.BlockCopy(K, (c - 2) * 8 + 7, K, c * 8, 8);
				} else if (rows == 4) {
					// Same scheme for 32 bytes. New bytes 8..23 are old 19..31 then 0..2, read
					// through word c. Bytes 24..31 are old 3..10, and word c ends as old bytes
					// 11..18.
					K[c] = K[c - 4];
					Buffer.BlockCopy(K, (c - 4) * 8 + 19, K, (c + 1) * 8, 16);
					Buffer.BlockCopy(K, (c - 4) * 8 + 3, K, (c + 3) * 8, 8);
					Buffer.BlockCopy(K, (c - 4) * 8 + 11, K, c * 8, 8);
				} else {
					// For 64 bytes, new bytes 8..47 are old 27..63 then 0..2. Bytes 48..63 are old
					// 3..18, and word c ends as old bytes 19..26.
					K[c] = K[c - 8];
					Buffer.BlockCopy(K, (c - 8) * 8 + 27, K, (c + 1) * 8, 40);
					Buffer.BlockCopy(K, (c - 8) * 8 + 3, K, (c + 6) * 8, 16);
					Buffer.BlockCopy(K, (c - 8) * 8 + 19, K, c * 8, 8);
				}
				c += rows * 2;
			}

			// K is left in encrypt form, which emode records, and the IV and every stream position
			// are reset.
			Array.Clear(KK, 0, KK.Length);
			SetIV(null, 0);
			emode = true;
		}

		/// <summary>
		/// Loads rows * 8 IV bytes from ivBlk at ofs, or zeroes the IV for null. It also resets
		/// syncPos, the padded-CBC count delayedBytes and the CTR first-call flag. The padded-CBC
		/// and MAC methods leave this state set after they finish, so call it between messages.
		/// </summary>
		public void SetIV(byte[] ivBlk, int ofs) {
			if (ivBlk == null) {
				Array.Clear(iv, 0, iv.Length);
			} else {
				Array.Copy(ivBlk, ofs, iv, 0, rows * 8);
			}
			syncPos = 0;
			delayedBytes = 0;
			ctrFirst = true;
		}

		public int GetBlockSize() {
			return rows * 8;
		}

		/// <summary>
		/// Key size in bytes: the block size, doubled for a double-length key.
		/// </summary>
		public int GetKeySize() {
			int kl = GetBlockSize();
			if (!klblEq) {
				kl *= 2;
			}
			return kl;
		}

		/// <summary>
		/// Bytes the last padded-CBC call wrote to its output: padding is included when encrypting
		/// and excluded when decrypting.
		/// </summary>
		public int GetUnpaddedCount() {
			return unpaddedBytes;
		}

		/// <summary>
		/// Encrypts whole blocks in place, first converting the round keys to encrypt form if a
		/// decrypt method ran last.
		/// </summary>
		public void EncryptECB(byte[] buf, int ofs, int nn) {
			if (!emode) {
				switchMode(true);
			}
			int bs = rows * 8;

			// Block sizes are powers of two, so this rounds nn down to whole blocks. With 16-byte
			// blocks, nn = 40 becomes 32, and the last 8 bytes stay untouched.
			nn &= ~(bs - 1);
			while (nn != 0) {
				encryptBlock(buf, ofs);
				ofs += bs;
				nn -= bs;
			}
		}

		/// <summary>
		/// Decrypts whole blocks in place. The first decrypt after any encrypt converts the round
		/// keys, and they stay converted until an encrypt method switches back.
		/// </summary>
		public void DecryptECB(byte[] buf, int ofs, int nn) {
			if (emode) {
				switchMode(false);
			}
			int bs = rows * 8;

			nn &= ~(bs - 1);
			while (nn != 0) {
				decryptBlock(buf, ofs);
				ofs += bs;
				nn -= bs;
			}
		}

		/// <summary>
		/// CFB works byte by byte, so a call may end mid-block. iv holds the current keystream, and
		/// syncPos, which wraps at the block size through the mask bm, marks the next byte to use.
		/// </summary>
		public void EncryptCFB(byte[] buf, int ofs, int nn) {
			if (!emode) {
				switchMode(true);
			}
			int bm = rows * 8 - 1;

			while (nn-- != 0) {
				// At a block boundary the register, now holding the previous ciphertext block or
				// the IV, is encrypted in place to form the next keystream.
				if (syncPos == 0) {
					encryptBlock(iv, 0);
				}
				buf[ofs] ^= iv[syncPos];
				// The ciphertext byte replaces the used keystream byte, building the next feedback
				// block.
				iv[syncPos] = buf[ofs];
				syncPos = (syncPos + 1) & bm;
				ofs++;
			}
		}

		/// <summary>
		/// CFB decryption also uses the forward cipher. The incoming ciphertext byte must be saved
		/// before the XOR turns it into plaintext.
		/// </summary>
		public void DecryptCFB(byte[] buf, int ofs, int nn) {
			if (!emode) {
				switchMode(true);
			}
			int bm = rows * 8 - 1;

			while (nn-- != 0) {
				if (syncPos == 0) {
					encryptBlock(iv, 0);
				}
				byte t = buf[ofs];
				buf[ofs] ^= iv[syncPos];
				iv[syncPos] = t;
				syncPos = (syncPos + 1) & bm;
				ofs++;
			}
		}

		/// <summary>
		/// The keystream in iv is re-encrypted at each block boundary and never overwritten by
		/// data, so decryption is the same call.
		/// </summary>
		public void EncryptOFB(byte[] buf, int ofs, int nn) {
			if (!emode) {
				switchMode(true);
			}
			int bm = rows * 8 - 1;

			while (nn-- != 0) {
				if (syncPos == 0) {
					encryptBlock(iv, 0);
				}
				buf[ofs] ^= iv[syncPos];
				syncPos = (syncPos + 1) & bm;
				ofs++;
			}
		}

		public void DecryptOFB(byte[] buf, int ofs, int nn) {
			EncryptOFB(buf, ofs, nn);
		}

		/// <summary>
		/// On the first call after SetIV the IV itself is encrypted once to form the starting
		/// counter. Each block then increments the counter before encrypting a copy of it in gamma.
		/// So the first keystream block is the encryption of (encrypted IV + 1).
		/// </summary>
		public void EncryptCTR(byte[] buf, int ofs, int nn) {
			if (!emode) {
				switchMode(true);
			}
			int bm = rows * 8 - 1;

			if (ctrFirst) {
				encryptBlock(iv, 0);
				ctrFirst = false;
			}

			while (nn != 0) {
				if (syncPos == 0) {
					incrementHalfBlock();
					Buffer.BlockCopy(iv, 0, gamma, 0, rows * 8);
					encryptBlock(gamma, 0);
				}
				buf[ofs] ^= gamma[syncPos];
				syncPos = (syncPos + 1) & bm;
				ofs++;
				nn--;
			}
		}

		public void DecryptCTR(byte[] buf, int ofs, int nn) {
			EncryptCTR(buf, ofs, nn);
		}

		/// <summary>
		/// Each plaintext block is XORed with iv and encrypted in place, and the ciphertext becomes
		/// the next iv.
		/// </summary>
		public void EncryptCBC(byte[] buf, int ofs, int nn) {
			if (!emode) {
				switchMode(true);
			}
			int bs = rows * 8;

			nn &= ~(bs - 1);
			while (nn != 0) {
				xorBlock(buf, ofs, iv);
				encryptBlock(buf, ofs);
				Buffer.BlockCopy(buf, ofs, iv, 0, bs);
				ofs += bs;
				nn -= bs;
			}
		}

		/// <summary>
		/// Each ciphertext block is saved in t before decryption overwrites it, because it becomes
		/// the next chaining value.
		/// </summary>
		public void DecryptCBC(byte[] buf, int ofs, int nn) {
			if (emode) {
				switchMode(false);
			}
			int bs = rows * 8;
			// 64 bytes fits the largest block.
			byte[] t = new byte[8 * 8];

			nn &= ~(bs - 1);
			while (nn != 0) {
				Buffer.BlockCopy(buf, ofs, t, 0, bs);
				decryptBlock(buf, ofs);
				xorBlock(buf, ofs, iv);
				Buffer.BlockCopy(t, 0, iv, 0, bs);
				ofs += bs;
				nn -= bs;
			}
		}

		/// <summary>
		/// Input bytes are XORed straight into iv, and delayedBytes counts how many the current
		/// block holds; each full block is encrypted and written out. With last set, 0x80 is XORed
		/// at the next position and the remaining chaining bytes stay as they are, which amounts to
		/// zero padding. One more block is written, so outbuf needs room for it. With 16-byte
		/// blocks and 20 bytes, one block is written at byte 16, iv[4] then takes 0x80, and
		/// unpaddedBytes = 32.
		/// </summary>
		public void EncryptCBCPAD(byte[] inbuf, int inofs, int nn, byte[] outbuf, int outofs, bool last) {
			if (!emode) {
				switchMode(true);
			}
			int bs = rows * 8;
			int ofs0 = outofs;

			while (nn != 0) {
				iv[delayedBytes++] ^= inbuf[inofs++];
				if (delayedBytes == bs) {
					delayedBytes = 0;
					encryptBlock(iv, 0);
					Buffer.BlockCopy(iv, 0, outbuf, outofs, bs);
					outofs += bs;
				}
				nn--;
			}
			unpaddedBytes = outofs - ofs0;

			if (last) {
				iv[delayedBytes++] ^= 0x80;
				encryptBlock(iv, 0);
				Buffer.BlockCopy(iv, 0, outbuf, outofs, bs);
				unpaddedBytes += bs;
			}
		}

		/// <summary>
		/// The newest ciphertext block is held back in gamma (delayedBytes = bs marks it), so the
		/// padded final block is decrypted only when last is set. Output therefore lags input by
		/// one block: with 16-byte blocks, 48 bytes without last write 32 bytes and keep the third
		/// block pending.
		/// </summary>
		public bool DecryptCBCPAD(byte[] inbuf, int inofs, int nn, byte[] outbuf, int outofs, bool last) {
			if (emode) {
				switchMode(false);
			}
			int bs = rows * 8;
			int ofs0 = outofs;
			byte[] t = new byte[8 * 8];

			// Partial trailing blocks are ignored.
			nn &= ~(bs - 1);

			// With nothing pending, the first input block only becomes the pending block.
			if (delayedBytes == 0 && nn != 0) {
				Buffer.BlockCopy(inbuf, inofs, gamma, 0, bs);
				delayedBytes = bs;
				inofs += bs;
				nn -= bs;
			}
			Buffer.BlockCopy(gamma, 0, t, 0, bs);
			// Each step decrypts the pending block and XORs in iv. The pending block's ciphertext,
			// saved in t, becomes iv, and the next input block becomes pending.
			while (nn != 0) {
				decryptBlock(gamma, 0);
				xorBlock(gamma, 0, iv);
				Buffer.BlockCopy(t, 0, iv, 0, bs);
				Buffer.BlockCopy(inbuf, inofs, t, 0, bs);
				Buffer.BlockCopy(gamma, 0, outbuf, outofs, bs);
				Buffer.BlockCopy(t, 0, gamma, 0, bs);
				outofs += bs;
				inofs += bs;
				nn -= bs;
			}
			unpaddedBytes = outofs - ofs0;

			if (last) {
				decryptBlock(gamma, 0);
				xorBlock(gamma, 0, iv);

				// Padding removal: lc counts trailing zero bytes, so a block ending 41 80 00 00
				// gives lc = 2.
				int lc = 0;
				while (lc < bs && gamma[bs - lc - 1] == 0) {
					lc++;
				}
				// An all-zero block has no marker and returns false, writing nothing more.
				if (lc >= bs) {
					return false;
				}
				// A marker byte of exactly 0x80 is dropped as well, giving lc = 3 above, so 13 of
				// 16 bytes are kept.
				if (gamma[bs - lc - 1] == 0x80) {
					lc++;
				} else {
					// Otherwise the marker is the lowest set bit of that byte; it is cleared and
					// the byte is kept, so 0xA8 becomes 0xA0.
					byte tt = 1;
					while ((gamma[bs - lc - 1] & tt) == 0) {
						tt <<= 1;
					}
					gamma[bs - lc - 1] ^= tt;
				}

				Buffer.BlockCopy(gamma, 0, outbuf, outofs, bs - lc);
				unpaddedBytes = outofs - ofs0 + bs - lc;
			}
			return true;
		}

		/// <summary>
		/// Absorbs data for a CBC-style MAC by XORing bytes into iv. A full block is encrypted only
		/// when another byte arrives, so the last full block stays unencrypted after each call.
		/// Here syncPos counts 0..bs without wrapping, and it is shared with the stream modes.
		/// </summary>
		public void UpdateMAC(byte[] buf, int ofs, int nn) {
			if (!emode) {
				switchMode(true);
			}
			int bs = rows * 8;

			while (nn != 0) {
				// After SetIV syncPos is 0, so the first block is XORed into the IV before any
				// encryption.
				if (syncPos == bs) {
					syncPos = 0;
					encryptBlock(iv, 0);
				}
				iv[syncPos++] ^= buf[ofs++];
				nn--;
			}
		}

		/// <summary>
		/// Decrypts one 128-bit block using two local words. It expects K in decrypt form, with
		/// round key r at K[2r].
		/// </summary>
		void decryptBlockB128(byte[] buf, int ofs) {
			ulong a;
			ulong b;

			// The last round key was added word-wise, so it is subtracted mod 2^64.
			ulong t1 = BitConverter.ToUInt64(buf, ofs) - K[rounds * 2];
			ulong t2 = BitConverter.ToUInt64(buf, ofs + 8) - K[rounds * 2 + 1];

			// Inverse mix from one table: each step rotates the running value right by a byte
			// before XORing in the next byte's entry, so one table serves all eight positions.
			a = pke_KalinaMixTabInv0R1[(byte)t1];
			a = (a >> 8 | a << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t1 >> 8)];
			a = (a >> 8 | a << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t1 >> 16)];
			a = (a >> 8 | a << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t1 >> 24)];
			a = (a >> 8 | a << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t1 >> 32)];
			a = (a >> 8 | a << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t1 >> 40)];
			a = (a >> 8 | a << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t1 >> 48)];
			a = (a >> 8 | a << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t1 >> 56)];

			b = pke_KalinaMixTabInv0R1[(byte)t2];
			b = (b >> 8 | b << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t2 >> 8)];
			b = (b >> 8 | b << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t2 >> 16)];
			b = (b >> 8 | b << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t2 >> 24)];
			b = (b >> 8 | b << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t2 >> 32)];
			b = (b >> 8 | b << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t2 >> 40)];
			b = (b >> 8 | b << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t2 >> 48)];
			b = (b >> 8 | b << 56) ^ pke_KalinaMixTabInv0R1[(byte)(t2 >> 56)];

			t1 = a;
			t2 = b;

			// Middle rounds look up tables by byte value plus 256 times byte position. Each result
			// takes its low four input bytes from its own word and its high four from the other
			// word. The XOR that follows uses round keys already passed through mixColumnsInv.
			for (int i = rounds - 1; i >= 1; i--) {
				a = pke_KalinaSubsMixTabInvX[(byte)t1];
				a ^= pke_KalinaSubsMixTabInvX[(byte)(t1 >> 8) + 256];
				a ^= pke_KalinaSubsMixTabInvX[(byte)(t1 >> 16) + 512];
				a ^= pke_KalinaSubsMixTabInvX[(byte)(t1 >> 24) + 768];
				a ^= pke_KalinaSubsMixTabInvX[(byte)(t2 >> 32) + 1024];
				a ^= pke_KalinaSubsMixTabInvX[(byte)(t2 >> 40) + 1280];
				a ^= pke_KalinaSubsMixTabInvX[(byte)(t2 >> 48) + 1536];
				a ^= pke_KalinaSubsMixTabInvX[(byte)(t2 >> 56) + 1792];

				b = pke_KalinaSubsMixTabInvX[(byte)t2];
				b ^= pke_KalinaSubsMixTabInvX[(byte)(t2 >> 8) + 256];
				b ^= pke_KalinaSubsMixTabInvX[(byte)(t2 >> 16) + 512];
				b ^= pke_KalinaSubsMixTabInvX[(byte)(t2 >> 24) + 768];
				b ^= pke_KalinaSubsMixTabInvX[(byte)(t1 >> 32) + 1024];
				b ^= pke_KalinaSubsMixTabInvX[(byte)(t1 >> 40) + 1280];
				b ^= pke_KalinaSubsMixTabInvX[(byte)(t1 >> 48) + 1536];
				b ^= pke_KalinaSubsMixTabInvX[(byte)(t1 >> 56) + 1792];

				t1 = a ^ K[i * 2];
				t2 = b ^ K[i * 2 + 1];
			}

			// Final round: inverse S-box tables chosen by byte position mod 4, with the same half
			// crossing, assembled from the top byte down; round key 0 is then subtracted.
			a = pke_KalinaSboxTabInvX[(byte)(t2 >> 56) + 768];
			a = (a << 8) | pke_KalinaSboxTabInvX[(byte)(t2 >> 48) + 512];
			a = (a << 8) | pke_KalinaSboxTabInvX[(byte)(t2 >> 40) + 256];
			a = (a << 8) | pke_KalinaSboxTabInvX[(byte)(t2 >> 32)];
			a = (a << 8) | pke_KalinaSboxTabInvX[(byte)(t1 >> 24) + 768];
			a = (a << 8) | pke_KalinaSboxTabInvX[(byte)(t1 >> 16) + 512];
			a = (a << 8) | pke_KalinaSboxTabInvX[(byte)(t1 >> 8) + 256];
			a = (a << 8) | pke_KalinaSboxTabInvX[(byte)t1];

			b = pke_KalinaSboxTabInvX[(byte)(t1 >> 56) + 768];
			b = (b << 8) | pke_KalinaSboxTabInvX[(byte)(t1 >> 48) + 512];
			b = (b << 8) | pke_KalinaSboxTabInvX[(byte)(t1 >> 40) + 256];
			b = (b << 8) | pke_KalinaSboxTabInvX[(byte)(t1 >> 32)];
			b = (b << 8) | pke_KalinaSboxTabInvX[(byte)(t2 >> 24) + 768];
			b = (b << 8) | pke_KalinaSboxTabInvX[(byte)(t2 >> 16) + 512];
			b = (b << 8) | pke_KalinaSboxTabInvX[(byte)(t2 >> 8) + 256];
			b = (b << 8) | pke_KalinaSboxTabInvX[(byte)t2];

			t1 = a - K[0];
			t2 = b - K[1];

			buf[ofs + 0] = (byte)t1;
			buf[ofs + 1] = (byte)(t1 >> 8);
			buf[ofs + 2] = (byte)(t1 >> 16);
			buf[ofs + 3] = (byte)(t1 >> 24);
			buf[ofs + 4] = (byte)(t1 >> 32);
			buf[ofs + 5] = (byte)(t1 >> 40);
			buf[ofs + 6] = (byte)(t1 >> 48);
			buf[ofs + 7] = (byte)(t1 >> 56);
			buf[ofs + 8] = (byte)t2;
			buf[ofs + 9] = (byte)(t2 >> 8);
			buf[ofs + 10] = (byte)(t2 >> 16);
			buf[ofs + 11] = (byte)(t2 >> 24);
			buf[ofs + 12] = (byte)(t2 >> 32);
			buf[ofs + 13] = (byte)(t2 >> 40);
			buf[ofs + 14] = (byte)(t2 >> 48);
			buf[ofs + 15] = (byte)(t2 >> 56);
		}

		/// <summary>
		/// Encrypts a 256-bit block in G: add round key 0, run rounds - 1 middle rounds each ending
		/// in an XOR with K[4r..], run one more round, then add the last key.
		/// </summary>
		void encryptBlockB256(byte[] buf, int ofs) {
			Buffer.BlockCopy(buf, ofs, G, 0, 32);

			addKey(K, 0);
			for (int r = 1; r < rounds; r++) {
				substRorMixB256();
				G[0] ^= K[r * 4 + 0];
				G[1] ^= K[r * 4 + 1];
				G[2] ^= K[r * 4 + 2];
				G[3] ^= K[r * 4 + 3];
			}
			substRorMixB256();

			addKey(K, rounds * 4);

			Buffer.BlockCopy(G, 0, buf, ofs, 32);
		}

		/// <summary>
		/// Runs the encryption steps in reverse with K in decrypt form: subtract the last key,
		/// inverse-mix, run rounds down to 1, inverse S-boxes, permute lanes, subtract key 0.
		/// </summary>
		void decryptBlockB256(byte[] buf, int ofs) {
			Buffer.BlockCopy(buf, ofs, G, 0, 32);

			addKeyInv(K, rounds * 4);
			mixColumnsInv(G, 0, 4);
			for (int r = rounds - 1; r >= 1; r--) {
				substRorMixInvB256();
				G[0] ^= K[r * 4 + 0];
				G[1] ^= K[r * 4 + 1];
				G[2] ^= K[r * 4 + 2];
				G[3] ^= K[r * 4 + 3];
			}
			substSboxInv();

			ulong t0 = G[0];
			ulong t1 = G[1];
			ulong t2 = G[2];
			ulong t3 = G[3];

			// 16-bit lane j of word i comes from word (i + j) mod 4, so G[1] takes its lanes from
			// t1, t2, t3, t0.
			G[0] = (t0 & 0x0000_0000_0000_FFFF) | (t1 & 0x0000_0000_FFFF_0000) | (t2 & 0x0000_FFFF_0000_0000) | (t3 & 0xFFFF_0000_0000_0000);
			G[1] = (t1 & 0x0000_0000_0000_FFFF) | (t2 & 0x0000_0000_FFFF_0000) | (t3 & 0x0000_FFFF_0000_0000) | (t0 & 0xFFFF_0000_0000_0000);
			G[2] = (t2 & 0x0000_0000_0000_FFFF) | (t3 & 0x0000_0000_FFFF_0000) | (t0 & 0x0000_FFFF_0000_0000) | (t1 & 0xFFFF_0000_0000_0000);
			G[3] = (t3 & 0x0000_0000_0000_FFFF) | (t0 & 0x0000_0000_FFFF_0000) | (t1 & 0x0000_FFFF_0000_0000) | (t2 & 0xFFFF_0000_0000_0000);

			addKeyInv(K, 0);

			Buffer.BlockCopy(G, 0, buf, ofs, 32);
		}

		/// <summary>
		/// Same structure as the 256-bit routine, with eight words and round key r at K[8r].
		/// </summary>
		void encryptBlockB512(byte[] buf, int ofs) {
			Buffer.BlockCopy(buf, ofs, G, 0, 64);

			addKey(K, 0);
			for (int r = 1; r < rounds; r++) {
				substRorMixB512(G);
				xorKey(K, r * 8);
			}
			substRorMixB512(G);

			addKey(K, rounds * 8);

			Buffer.BlockCopy(G, 0, buf, ofs, 64);
		}

		/// <summary>
		/// Same order as the 256-bit decryption, with eight words.
		/// </summary>
		void decryptBlockB512(byte[] buf, int ofs) {
			Buffer.BlockCopy(buf, ofs, G, 0, 64);

			addKeyInv(K, rounds * 8);
			mixColumnsInv(G, 0, 8);
			for (int r = rounds - 1; r >= 1; r--) {
				substRorMixInvB512();
				xorKey(K, r * 8);
			}
			substSboxInv();

			ulong t0 = G[0];
			ulong t1 = G[1];
			ulong t2 = G[2];
			ulong t3 = G[3];
			ulong t4 = G[4];
			ulong t5 = G[5];
			ulong t6 = G[6];
			ulong t7 = G[7];

			// Byte j of word i comes from word (i + j) mod 8.
			G[0] = (t0 & 0x0000_0000_0000_00FF) | (t1 & 0x0000_0000_0000_FF00) | (t2 & 0x0000_0000_00FF_0000) | (t3 & 0x0000_0000_FF00_0000) | (t4 & 0x0000_00FF_0000_0000) | (t5 & 0x0000_FF00_0000_0000) | (t6 & 0x00FF_0000_0000_0000) | (t7 & 0xFF00_0000_0000_0000);
			G[1] = (t1 & 0x0000_0000_0000_00FF) | (t2 & 0x0000_0000_0000_FF00) | (t3 & 0x0000_0000_00FF_0000) | (t4 & 0x0000_0000_FF00_0000) | (t5 & 0x0000_00FF_0000_0000) | (t6 & 0x0000_FF00_0000_0000) | (t7 & 0x00FF_0000_0000_0000) | (t0 & 0xFF00_0000_0000_0000);
			G[2] = (t2 & 0x0000_0000_0000_00FF) | (t3 & 0x0000_0000_0000_FF00) | (t4 & 0x0000_0000_00FF_0000) | (t5 & 0x0000_0000_FF00_0000) | (t6 & 0x0000_00FF_0000_0000) | (t7 & 0x0000_FF00_0000_0000) | (t0 & 0x00FF_0000_0000_0000) | (t1 & 0xFF00_0000_0000_0000);
			G[3] = (t3 & 0x0000_0000_0000_00FF) | (t4 & 0x0000_0000_0000_FF00) | (t5 & 0x0000_0000_00FF_0000) | (t6 & 0x0000_0000_FF00_0000) | (t7 & 0x0000_00FF_0000_0000) | (t0 & 0x0000_FF00_0000_0000) | (t1 & 0x00FF_0000_0000_0000) | (t2 & 0xFF00_0000_0000_0000);
			G[4] = (t4 & 0x0000_0000_0000_00FF) | (t5 & 0x0000_0000_0000_FF00) | (t6 & 0x0000_0000_00FF_0000) | (t7 & 0x0000_0000_FF00_0000) | (t0 & 0x0000_00FF_0000_0000) | (t1 & 0x0000_FF00_0000_0000) | (t2 & 0x00FF_0000_0000_0000) | (t3 & 0xFF00_0000_0000_0000);
			G[5] = (t5 & 0x0000_0000_0000_00FF) | (t6 & 0x0000_0000_0000_FF00) | (t7 & 0x0000_0000_00FF_0000) | (t0 & 0x0000_0000_FF00_0000) | (t1 & 0x0000_00FF_0000_0000) | (t2 & 0x0000_FF00_0000_0000) | (t3 & 0x00FF_0000_0000_0000) | (t4 & 0xFF00_0000_0000_0000);
			G[6] = (t6 & 0x0000_0000_0000_00FF) | (t7 & 0x0000_0000_0000_FF00) | (t0 & 0x0000_0000_00FF_0000) | (t1 & 0x0000_0000_FF00_0000) | (t2 & 0x0000_00FF_0000_0000) | (t3 & 0x0000_FF00_0000_0000) | (t4 & 0x00FF_0000_0000_0000) | (t5 & 0xFF00_0000_0000_0000);
			G[7] = (t7 & 0x0000_0000_0000_00FF) | (t0 & 0x0000_0000_0000_FF00) | (t1 & 0x0000_0000_00FF_0000) | (t2 & 0x0000_0000_FF00_0000) | (t3 & 0x0000_00FF_0000_0000) | (t4 & 0x0000_FF00_0000_0000) | (t5 & 0x00FF_0000_0000_0000) | (t6 & 0xFF00_0000_0000_0000);

			addKeyInv(K, 0);

			Buffer.BlockCopy(G, 0, buf, ofs, 64);
		}

		/// <summary>
		/// Passes every byte of the rows state words through inverse S-box tables 0..3, chosen by
		/// byte position mod 4.
		/// </summary>
		void substSboxInv() {
			for (int i = 0; i < rows; i++) {
				ulong t = G[i];
				//@formatter:off
				G[i] =  pke_KalinaSboxTabInvX[(byte)t]
					| ((ulong)pke_KalinaSboxTabInvX[(byte)(t >> 8) + 256]  <<  8)
					| ((ulong)pke_KalinaSboxTabInvX[(byte)(t >> 16) + 512] << 16)
					| ((ulong)pke_KalinaSboxTabInvX[(byte)(t >> 24) + 768] << 24)
					| ((ulong)pke_KalinaSboxTabInvX[(byte)(t >> 32)]       << 32)
					| ((ulong)pke_KalinaSboxTabInvX[(byte)(t >> 40) + 256] << 40)
					| ((ulong)pke_KalinaSboxTabInvX[(byte)(t >> 48) + 512] << 48)
					| ((ulong)pke_KalinaSboxTabInvX[(byte)(t >> 56) + 768] << 56);
				//@formatter:on
			}
		}

		/// <summary>
		/// Applies the rotate-and-XOR inverse mix in place to words kStart through kEnd - 1 of S.
		/// </summary>
		void mixColumnsInv(ulong[] S, int kStart, int kEnd) {
			for (int k = kStart; k < kEnd; k++) {
				ulong t;

				t = pke_KalinaMixTabInv0R1[(byte)S[k]];
				t = (t >> 8 | t << 56) ^ pke_KalinaMixTabInv0R1[(byte)(S[k] >> 8)];
				t = (t >> 8 | t << 56) ^ pke_KalinaMixTabInv0R1[(byte)(S[k] >> 16)];
				t = (t >> 8 | t << 56) ^ pke_KalinaMixTabInv0R1[(byte)(S[k] >> 24)];
				t = (t >> 8 | t << 56) ^ pke_KalinaMixTabInv0R1[(byte)(S[k] >> 32)];
				t = (t >> 8 | t << 56) ^ pke_KalinaMixTabInv0R1[(byte)(S[k] >> 40)];
				t = (t >> 8 | t << 56) ^ pke_KalinaMixTabInv0R1[(byte)(S[k] >> 48)];
				t = (t >> 8 | t << 56) ^ pke_KalinaMixTabInv0R1[(byte)(S[k] >> 56)];
				S[k] = t;
			}
		}

		/// <summary>
		/// Adds rows key words starting at ofs into G, word-wise mod 2^64.
		/// </summary>
		void addKey(ulong[] key, int ofs) {
			for (int i = 0; i < rows; i++) {
				G[i] += key[ofs + i];
			}
		}

		/// <summary>
		/// Word-wise subtraction mod 2^64, which exactly undoes addKey.
		/// </summary>
		void addKeyInv(ulong[] key, int ofs) {
			for (int i = 0; i < rows; i++) {
				G[i] -= key[ofs + i];
			}
		}

		/// <summary>
		/// XORs 2, 4 or 8 key words into G, unrolled by block size.
		/// </summary>
		void xorKey(ulong[] key, int ofs) {
			G[0] ^= key[ofs];
			G[1] ^= key[ofs + 1];
			if (rows > 2) {
				G[2] ^= key[ofs + 2];
				G[3] ^= key[ofs + 3];
				if (rows > 4) {
					G[4] ^= key[ofs + 4];
					G[5] ^= key[ofs + 5];
					G[6] ^= key[ofs + 6];
					G[7] ^= key[ofs + 7];
				}
			}
		}

		/// <summary>
		/// Loads into G the key words that round key r starts from. With an equal-length key they
		/// are rotated by n = r / 2, so r = 2 with two words loads key[1], key[0].
		/// </summary>
		void setInitialKey(int r, ulong[] key) {
			int n;
			if (klblEq) {
				n = r >> 1;
				if (rows == 2) {
					G[0] = key[(n + 0) & 1];
					G[1] = key[(n + 1) & 1];
				} else if (rows == 4) {
					G[0] = key[(n + 0) & 3];
					G[1] = key[(n + 1) & 3];
					G[2] = key[(n + 2) & 3];
					G[3] = key[(n + 3) & 3];
				} else {
					G[0] = key[(n + 0) & 7];
					G[1] = key[(n + 1) & 7];
					G[2] = key[(n + 2) & 7];
					G[3] = key[(n + 3) & 7];
					G[4] = key[(n + 4) & 7];
					G[5] = key[(n + 5) & 7];
					G[6] = key[(n + 6) & 7];
					G[7] = key[(n + 7) & 7];
				}
			} else {
				// With a 4-word key, r = 0, 2, 4, 6 give n = 0, 2, 1, 3, so r = 6 loads key[3],
				// key[0].
				if (rows == 2) {
					n = (r >> 2) + (r & 2);
					G[0] = key[(n + 0) & 3];
					G[1] = key[(n + 1) & 3];
				} else {
					// With an 8-word key, r = 2 gives n = 4 and r = 4 gives n = 1.
					n = (r >> 2) + (r & 2) * 2;
					G[0] = key[(n + 0) & 7];
					G[1] = key[(n + 1) & 7];
					G[2] = key[(n + 2) & 7];
					G[3] = key[(n + 3) & 7];
				}
			}
		}

		/// <summary>
		/// Converts the middle round keys K[rows .. rounds*rows - 1] between forms. Keys 0 and
		/// rounds are only added or subtracted and never change. Decrypt form is these keys passed
		/// through mixColumnsInv.
		/// </summary>
		void switchMode(bool enc) {
			emode = enc;
			if (!enc) {
				mixColumnsInv(K, rows, rounds * rows);
			} else if (rows == 2) {
				for (int r = 1; r < rounds; r++) {
					G[0] = K[r * rows];
					G[1] = K[r * rows + 1];
					substSboxInv();
					ulong t0 = G[0];
					ulong t1 = G[1];
					// Swaps the high 32-bit halves of the two words.
					G[0] = (t0 & 0x0000_0000_FFFF_FFFF) | (t1 & 0xFFFF_FFFF_0000_0000);
					G[1] = (t1 & 0x0000_0000_FFFF_FFFF) | (t0 & 0xFFFF_FFFF_0000_0000);
					substRorMix();
					K[r * rows] = G[0];
					K[r * rows + 1] = G[1];
				}
			} else if (rows == 4) {
				for (int r = 1; r < rounds; r++) {
					G[0] = K[r * rows];
					G[1] = K[r * rows + 1];
					G[2] = K[r * rows + 2];
					G[3] = K[r * rows + 3];
					substSboxInv();
					ulong t0 = G[0];
					ulong t1 = G[1];
					ulong t2 = G[2];
					ulong t3 = G[3];
					// Same lane rule as decryptBlockB256.
					G[0] = (t0 & 0x0000_0000_0000_FFFF) | (t1 & 0x0000_0000_FFFF_0000) | (t2 & 0x0000_FFFF_0000_0000) | (t3 & 0xFFFF_0000_0000_0000);
					G[1] = (t1 & 0x0000_0000_0000_FFFF) | (t2 & 0x0000_0000_FFFF_0000) | (t3 & 0x0000_FFFF_0000_0000) | (t0 & 0xFFFF_0000_0000_0000);
					G[2] = (t2 & 0x0000_0000_0000_FFFF) | (t3 & 0x0000_0000_FFFF_0000) | (t0 & 0x0000_FFFF_0000_0000) | (t1 & 0xFFFF_0000_0000_0000);
					G[3] = (t3 & 0x0000_0000_0000_FFFF) | (t0 & 0x0000_0000_FFFF_0000) | (t1 & 0x0000_FFFF_0000_0000) | (t2 & 0xFFFF_0000_0000_0000);
					substRorMix();
					K[r * rows + 0] = G[0];
					K[r * rows + 1] = G[1];
					K[r * rows + 2] = G[2];
					K[r * rows + 3] = G[3];
				}
			} else {
				for (int r = 1; r < rounds; r++) {
					G[0] = K[r * rows];
					G[1] = K[r * rows + 1];
					G[2] = K[r * rows + 2];
					G[3] = K[r * rows + 3];
					G[4] = K[r * rows + 4];
					G[5] = K[r * rows + 5];
					G[6] = K[r * rows + 6];
					G[7] = K[r * rows + 7];
					substSboxInv();
					// The byte permutation below matches decryptBlockB512.
					ulong t0 = G[0];
					ulong t1 = G[1];
					ulong t2 = G[2];
					ulong t3 = G[3];
					ulong t4 = G[4];
					ulong t5 = G[5];
					ulong t6 = G[6];
					ulong t7 = G[7];
					//@formatter:off
					G[0] = (t0 & 0x0000_0000_0000_00FF) | (t1 & 0x0000_0000_0000_FF00) | (t2 & 0x0000_0000_00FF_0000) | (t3 & 0x0000_0000_FF00_0000) | (t4 & 0x0000_00FF_0000_0000) | (t5 & 0x0000_FF00_0000_0000) | (t6 & 0x00FF_0000_0000_0000) | (t7 & 0xFF00_0000_0000_0000);
					G[1] = (t1 & 0x0000_0000_0000_00FF) | (t2 & 0x0000_0000_0000_FF00) | (t3 & 0x0000_0000_00FF_0000) | (t4 & 0x0000_0000_FF00_0000) | (t5 & 0x0000_00FF_0000_0000) | (t6 & 0x0000_FF00_0000_0000) | (t7 & 0x00FF_0000_0000_0000) | (t0 & 0xFF00_0000_0000_0000);
					G[2] = (t2 & 0x0000_0000_0000_00FF) | (t3 & 0x0000_0000_0000_FF00) | (t4 & 0x0000_0000_00FF_0000) | (t5 & 0x0000_0000_FF00_0000) | (t6 & 0x0000_00FF_0000_0000) | (t7 & 0x0000_FF00_0000_0000) | (t0 & 0x00FF_0000_0000_0000) | (t1 & 0xFF00_0000_0000_0000);
					G[3] = (t3 & 0x0000_0000_0000_00FF) | (t4 & 0x0000_0000_0000_FF00) | (t5 & 0x0000_0000_00FF_0000) | (t6 & 0x0000_0000_FF00_0000) | (t7 & 0x0000_00FF_0000_0000) | (t0 & 0x0000_FF00_0000_0000) | (t1 & 0x00FF_0000_0000_0000) | (t2 & 0xFF00_0000_0000_0000);
					G[4] = (t4 & 0x0000_0000_0000_00FF) | (t5 & 0x0000_0000_0000_FF00) | (t6 & 0x0000_0000_00FF_0000) | (t7 & 0x0000_0000_FF00_0000) | (t0 & 0x0000_00FF_0000_0000) | (t1 & 0x0000_FF00_0000_0000) | (t2 & 0x00FF_0000_0000_0000) | (t3 & 0xFF00_0000_0000_0000);
					G[5] = (t5 & 0x0000_0000_0000_00FF) | (t6 & 0x0000_0000_0000_FF00) | (t7 & 0x0000_0000_00FF_0000) | (t0 & 0x0000_0000_FF00_0000) | (t1 & 0x0000_00FF_0000_0000) | (t2 & 0x0000_FF00_0000_0000) | (t3 & 0x00FF_0000_0000_0000) | (t4 & 0xFF00_0000_0000_0000);
					G[6] = (t6 & 0x0000_0000_0000_00FF) | (t7 & 0x0000_0000_0000_FF00) | (t0 & 0x0000_0000_00FF_0000) | (t1 & 0x0000_0000_FF00_0000) | (t2 & 0x0000_00FF_0000_0000) | (t3 & 0x0000_FF00_0000_0000) | (t4 & 0x00FF_0000_0000_0000) | (t5 & 0xFF00_0000_0000_0000);
					G[7] = (t7 & 0x0000_0000_0000_00FF) | (t0 & 0x0000_0000_0000_FF00) | (t1 & 0x0000_0000_00FF_0000) | (t2 & 0x0000_0000_FF00_0000) | (t3 & 0x0000_00FF_0000_0000) | (t4 & 0x0000_FF00_0000_0000) | (t5 & 0x00FF_0000_0000_0000) | (t6 & 0xFF00_0000_0000_0000);
					//@formatter:on
					substRorMix();
					K[r * rows + 0] = G[0];
					K[r * rows + 1] = G[1];
					K[r * rows + 2] = G[2];
					K[r * rows + 3] = G[3];
					K[r * rows + 4] = G[4];
					K[r * rows + 5] = G[5];
					K[r * rows + 6] = G[6];
					K[r * rows + 7] = G[7];
				}
			}
		}

		/// <summary>
		/// Treats the low half of the block as a counter: 8 bytes for 128-bit blocks, 16 for 256
		/// and 32 for 512. Carries stop there.
		/// </summary>
		void incrementHalfBlock() {
			// Fast path when byte 0 cannot overflow. Otherwise the first word is incremented as a
			// 64-bit integer in BitConverter byte order.
			if (iv[0] != 0xFF) {
				iv[0]++;
			} else {
				ulong v = BitConverter.ToUInt64(iv, 0) + 1;
				Buffer.BlockCopy(BitConverter.GetBytes(v), 0, iv, 0, 8);
				// A word that wrapped to 0 carries into the next word.
				if (rows > 2 && v == 0) {
					v = BitConverter.ToUInt64(iv, 8) + 1;
					Buffer.BlockCopy(BitConverter.GetBytes(v), 0, iv, 8, 8);
					if (rows > 4 && v == 0) {
						v = BitConverter.ToUInt64(iv, 16) + 1;
						Buffer.BlockCopy(BitConverter.GetBytes(v), 0, iv, 16, 8);
						// The fourth word takes the carry only if the third wrapped.
						v = BitConverter.ToUInt64(iv, 24) + (ulong)(v == 0 ? 1 : 0);
						Buffer.BlockCopy(BitConverter.GetBytes(v), 0, iv, 24, 8);
					}
				}
			}
		}

		/// <summary>
		/// XORs one block of b into a at ofsa: 16 bytes, 16 more when rows &gt; 2, and 32 more when
		/// rows &gt; 4.
		/// </summary>
		void xorBlock(byte[] a, int ofsa, byte[] b) {
			for (int i = 0; i < 16; i++) {
				a[ofsa + i] ^= b[i];
			}
			if (rows > 2) {
				for (int i = 16; i < 32; i++) {
					a[ofsa + i] ^= b[i];
				}
				if (rows > 4) {
					for (int i = 32; i < 64; i++) {
						a[ofsa + i] ^= b[i];
					}
				}
			}
		}
	}
}
