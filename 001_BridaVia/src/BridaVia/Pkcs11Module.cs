/*
 * Loads a PKCS#11 library by file name, initializes it in the constructor, and exposes the
 * underlying wrapper for slot listing, slot and token info queries and opening sessions. findToken
 * turns a text selector into a slot ID by sending it to a prefix-matching search over the slots
 * that hold a token. The searches return INVALID_SLOT_ID when nothing is found, and findToken then
 * throws. Failures become Pkcs11Exception codes: 1 when no module is loaded, 2 when loading fails,
 * 3 for initialization, slot listing or no matching slot.
 */
using System;
using System.Text;
using System.Security.Cryptography;
using BridaVia.Pkcs11;
using BridaVia.Pkcs11.Wrapper;
using BridaVia.Algorithms;


namespace BridaVia
{
namespace PrivateKeys {
	/// <summary>
	/// Класс, предоставляющий доступ к модулю PKCS#11
	/// </summary>
	public class Pkcs11Module {
		const uint INVALID_SLOT_ID = 0x31415927;
		private BridaVia.Pkcs11.Module instance;
		internal BridaVia.Pkcs11.Wrapper.Pkcs11Module f;
		/// <summary>
		/// Returns false when either array is null or shorter than size. Otherwise it compares only
		/// the first size bytes, which makes the label and description lookups prefix matches.
		/// </summary>
		private static bool CompareB(byte[] b1, byte[] b2, int size) {
			if ((b1 == null) || (b2 == null)) return false;
			if ((b1.Length < size) || (b2.Length < size)) return false;
			for (int i = 0; i < size; i++) {
				if (b1[i] != b2[i])	return false;
			}
			return true;
		}
		/// <summary>
		/// Код "Ошибка модуля PKCS#11"
		/// </summary>
		public Pkcs11Module(string fileName) {
			try {
				instance = BridaVia.Pkcs11.Module.GetInstance(fileName);
			} catch {
				throw new Pkcs11Exception(2);
			}
			try {
				instance.Initialize();
			} catch {
				throw new Pkcs11Exception(3);
			}
			f = instance.P11Module;
		}
		/// <summary>
		/// Код "Ошибка модуля PKCS#11"
		/// </summary>
		public BridaVia.Pkcs11.Wrapper.Pkcs11Module getHandle() {
			return f;
		}
		/// <summary>
		/// Код "Ошибка модуля PKCS#11"
		/// </summary>
		public void getSlotList(bool withToken, out uint[] slots) {
			try {
				slots = f.GetSlotList(withToken).ToArray();
			} catch {
				throw new Pkcs11Exception(3);
			}
		}
		/// <summary>
		/// Код "Неверный путь к разделу" ошибки:<br />
		///  - указанное имя раздела не соответствует никакому из имеющихся<br /> 
		///  - указанные атрибуты раздела соответствует более чем одному из имеющихся<br />
		///  - указанный индекс раздела выходит за пределы допустимых<br />
		/// Код "Ошибка модуля PKCS#11"
		/// </summary>
		public uint findToken(string findName) {
			if (instance == null) {
				throw new Pkcs11Exception(1);
			}
			uint[] slots;
			getSlotList(true, out slots);
			uint slotID = INVALID_SLOT_ID;
			// Selector syntax: null or empty picks the first slot with a token, "#n" a zero-based
			// index into that list, "@" a token label or serial number, "?" a key name, and "!" or
			// no prefix a slot description.
			if (findName == null || findName.Length == 0) {
				if (slots.Length > 0) slotID = slots[0];
			} else
			if (findName[0] == '#') {
				int num;
				// NumberStyles.None rejects signs and spaces, so "#-1" or "# 2" leave num = -1 and
				// end as INVALID_SLOT_ID. "#2" with three slots picks slots[2].
				if (!int.TryParse(findName.Substring(1), System.Globalization.NumberStyles.None, null, out num)) num = -1;
				if (num >= 0 && num < slots.Length) {
					slotID = slots[num];
				} else {
					slotID = INVALID_SLOT_ID;
				}
			} else
			if (findName[0] == '@') {
				slotID = findByLabel(slots, findName.Substring(1));
			} else
			if (findName[0] == '?') {
				slotID = findByKeyName(slots, findName.Substring(1));
			} else
			if (findName[0] == '!') {
				slotID = findByDescription(slots, findName.Substring(1));
			} else {
				slotID = findByDescription(slots, findName);
			}
			if (slotID == INVALID_SLOT_ID) {
				throw new Pkcs11Exception(3);
			}
			return slotID;
		}
		/// <summary>
		/// Код "Ошибка модуля PKCS#11"
		/// </summary>
		public Pkcs11Session newSession(uint slotID) {
			// PKCS#11 requires CKF_SERIAL_SESSION on every session. CKF_RW_SESSION is added so the
			// session can also write objects.
			uint session = f.OpenSession(slotID, (uint)Pkcs11Constants.CK_SESSION_ATTRIBUTE_FLAGS.CKF_RW_SESSION | (uint)Pkcs11Constants.CK_SESSION_ATTRIBUTE_FLAGS.CKF_SERIAL_SESSION, false);
			Pkcs11Session sess = new Pkcs11Session(this, session);
			return sess;
		}
		private uint findByLabel(uint[] slots, string labelsn)
		{
			// At most 32 characters of input take part in the match. The string is space-padded to
			// 32 characters, as PKCS#11 pads label fields, then UTF-8 encoded and cut or
			// zero-filled to 32 bytes.
			int sPart = labelsn.Length;
			if (sPart > 32) sPart = 32;
			for (int i = labelsn.Length; i < 32; i++) {
				labelsn += " ";
			}
			byte[] labeln = System.Text.Encoding.UTF8.GetBytes(labelsn);
			Array.Resize<byte>(ref labeln, 32);
			for (int i = 0; i < slots.Length; i++) {
				CK_TOKEN_INFO ti = f.GetTokenInfo(slots[i]);
				// The label is compared on the first sPart bytes only, so "@ABC" matches a label
				// starting with "ABC". The 16-byte serial must equal the first 16 padded input
				// bytes exactly. The first matching slot in list order wins.
				if (CompareB(ti.label, labeln, sPart)) {
					return slots[i];
				}
				if (CompareB(ti.serialNumber, labeln, 16)) {
					return slots[i];
				}
			}
			return INVALID_SLOT_ID;
		}
		private uint findByKeyName(uint[] slots, string keyName) {
			return INVALID_SLOT_ID;
		}
		private uint findByDescription(uint[] slots, string description) {
			// Same padding and prefix rule as findByLabel, applied to each slot's description.
			// Only the first 32 bytes of a description can take part in a match.
			int sPart = description.Length;
			if (sPart > 32) sPart = 32;
			for (int i = description.Length; i < 32; i++) {
				description += " ";
			}
			byte[] descr = System.Text.Encoding.UTF8.GetBytes(description);
			Array.Resize<byte>(ref descr, 32);
			for (int i = 0; i < slots.Length; i++) {
				CK_SLOT_INFO si = f.GetSlotInfo(slots[i]);
				if (CompareB(si.slotDescription, descr, sPart)) {
					return slots[i];
				}
			}
			return INVALID_SLOT_ID;
		}
		public CK_SLOT_INFO getSlotInfo(uint slotID) {
			return f.GetSlotInfo(slotID);
		}
		public CK_TOKEN_INFO getTokenInfo(uint slotID) {
			return f.GetTokenInfo(slotID);
		}
	}
}
}
