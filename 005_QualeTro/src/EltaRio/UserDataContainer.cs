/*
 * Keeps a signer's subject fields as string values keyed by short tags: CN, SN, G, C, ST, L,
 * EDRPOU, DRFO, UNDR, O, OU, T, email, isStamp and SERIALNUMBER. The values can be loaded from a
 * certificate's subject, directory attributes, e-mail and extended key usage, or read back from
 * the Tag-marked controls of a form grid. getUserData projects the stored fields onto the keys one
 * entity type uses, and CheckUserDataValidity checks such a dictionary and returns the first
 * failing key. That key is also a control tag, so focusOnTaggedControl can show the message
 * errorMessageByTag gives for it and move focus there.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Controls;
using BridaVia;

namespace EltaRio
{
    public class UserDataContainer
    {
        /// <summary>
        /// Walks the visual tree depth-first, yielding each matching child before its own
        /// descendants, and a null root yields nothing. Results are produced lazily, so the tree is
        /// read only while the caller enumerates.
        /// </summary>
        public class VisualHelper
        {
            public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
            {
                if (depObj != null)
                {
                    for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                    {
                        var child = VisualTreeHelper.GetChild(depObj, i);
                        if (child != null && child is T)
                            yield return (T)child;

                        // The walk descends into every child, whether it matches or not, so
                        // controls nested inside panels or inside other matching controls are
                        // found as well.
                        foreach (T childOfChild in FindVisualChildren<T>(child))
                            yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// One value per tag. The constructor and ClearData fill the same 15 keys, but
        /// saveDataFromForm keeps only the tags found on the form, and getUserData indexes keys
        /// directly, so a tag missing after a form save throws KeyNotFoundException there.
        /// </summary>
        private Dictionary<string, string> items = new Dictionary<string, string>();

        /// <summary>
        /// Every field starts empty except C, which is "UA", and ST, which is "Київ", the first
        /// entry of the region list in ViewModel.
        /// </summary>
        public UserDataContainer() {
            items.Clear();
            items.Add("CN", "");
            items.Add("SN", "");
            items.Add("G", "");            
            items.Add("C", "UA");
            items.Add("ST", "Київ");
            items.Add("L", "");
            items.Add("EDRPOU", "");
            items.Add("DRFO", "");
            items.Add("UNDR", "");
            items.Add("O", "");
            items.Add("OU", "");
            items.Add("T", "");
            items.Add("email", "");
            items.Add("isStamp", "");
            items.Add("SERIALNUMBER", "");
        }

        /// <summary>
        /// Starts from the defaults through this(), then overwrites a field only when the
        /// certificate gives a non-empty value. A certificate without C or ST therefore keeps "UA"
        /// and "Київ".
        /// </summary>
        public UserDataContainer(Certificate cert) : this()
        {
            string val;

            cert.getSubjectName("CN", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["CN"] = val;
            }

            cert.getSubjectName("SN", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["SN"] = val;
            }

            cert.getSubjectName("G", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["G"] = val;
            }

            cert.getSubjectName("C", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["C"] = val;
            }

            cert.getSubjectName("ST", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["ST"] = val;
            }

            cert.getSubjectName("L", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["L"] = val;
            }

            // The organisation and personal codes are read as directory attributes looked up by
            // OID, not from the subject name.
            val = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.2.1");
            if (!String.IsNullOrEmpty(val))
            {
                items["EDRPOU"] = val;
            }

            val = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.7.1");

            val = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.1.1");
            if (!String.IsNullOrEmpty(val))
            {
                items["DRFO"] = val;
            }

            val = cert.getDirectoryAttribute("1.2.804.2.1.1.1.11.1.4.11.1");
            if (!String.IsNullOrEmpty(val))
            {
                items["UNDR"] = val;
            }

            cert.getSubjectName("O", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["O"] = val;
            }

            cert.getSubjectName("OU", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["OU"] = val;
            }

            cert.getSubjectName("T", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["T"] = val;
            }

            try
            {
                // The e-mail is stored as returned, even if it is empty. Only
                // CertificateDataNotFoundException is turned into an empty value, and other
                // exceptions propagate.
                val = cert.getEMail();
                items["email"] = val;
            }
            catch (CertificateDataNotFoundException) 
            {
                items["email"] = "";
            }

            // Unlike the default empty value, isStamp is always set here to the text "true" or
            // "false", depending on whether this extended key usage is present.
            if (cert.isEkuPresent("1.2.804.2.1.1.1.3.9"))
            {
                items["isStamp"] = "true";
            }
            else
            {
                items["isStamp"] = "false";
            }

            cert.getSubjectName("2.5.4.5", out val);
            if (!String.IsNullOrEmpty(val))
            {
                items["SERIALNUMBER"] = val;
            }
        }

        /// <summary>
        /// Builds a new dictionary holding only the keys the entity type uses, with values copied
        /// from items. ENTITY_AUTO returns items itself, so changes to that result change this
        /// container. A type that matches no case gives an empty dictionary.
        /// </summary>
        public Dictionary<string, string> getUserData(UserEnum userType)
        {
            var userData = new Dictionary<string, string>();

            // Only the entity bits choose the case, and the region bits are tested separately
            // inside each case.
            switch (userType & UserEnum.ENTITY_BITS)
            {
                case UserEnum.ENTITY_LEGAL_UO:
                {
                    userData.Add("CN",         items["CN"]);
                    userData.Add("SN",         items["SN"]);
                    userData.Add("G",          items["G"]);
                    userData.Add("C",          items["C"]);
                    userData.Add("L",          items["L"]);
                    // ST is added only when the region part of userType equals REGION_KYIV. For
                    // any other region the key is absent, and CheckUserDataValidity skips ST under
                    // the same test.
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                        userData.Add("ST",     items["ST"]);
                    userData.Add("O",          items["O"]);
                    userData.Add("OU",         items["OU"]);
                    userData.Add("EDRPOU",     items["EDRPOU"]);
                    userData.Add("T",          items["T"]);
                    userData.Add("DRFO",       items["DRFO"]);
                    userData.Add("UNDR",       items["UNDR"]);
                    userData.Add("email",      items["email"]);
                    userData.Add("isStamp",    items["isStamp"]);
                    userData.Add("SERIALNUMBER", items["SERIALNUMBER"]);
                    break;
                }

                // The same keys as LEGAL_UO, without T.
                case UserEnum.ENTITY_LEGAL_FOP:
                {
                    userData.Add("CN",         items["CN"]);
                    userData.Add("SN",         items["SN"]);
                    userData.Add("G",          items["G"]);
                    userData.Add("C",          items["C"]);
                    userData.Add("L",          items["L"]);
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                        userData.Add("ST",     items["ST"]);
                    userData.Add("O",          items["O"]);
                    userData.Add("OU",         items["OU"]);
                    userData.Add("EDRPOU",     items["EDRPOU"]);
                    userData.Add("DRFO",       items["DRFO"]);
                    userData.Add("UNDR",       items["UNDR"]);
                    userData.Add("email",      items["email"]);
                    userData.Add("isStamp",    items["isStamp"]);
                    userData.Add("SERIALNUMBER", items["SERIALNUMBER"]);
                    break;
                }

                // No SN, G, DRFO or T keys for this type.
                case UserEnum.ENTITY_BANK:
                {
                    userData.Add("CN",         items["CN"]);
                    userData.Add("C",          items["C"]);
                    userData.Add("L",          items["L"]);
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                        userData.Add("ST",     items["ST"]);
                    userData.Add("EDRPOU",     items["EDRPOU"]);
                    userData.Add("UNDR",       items["UNDR"]);
                    userData.Add("O",          items["O"]);
                    userData.Add("OU",         items["OU"]);
                    userData.Add("email",      items["email"]);
                    userData.Add("isStamp",    items["isStamp"]);
                    userData.Add("SERIALNUMBER", items["SERIALNUMBER"]);
                    break;
                }

                // No O, OU, EDRPOU, T or isStamp keys for this type.
                case UserEnum.ENTITY_PHYSIC:
                {
                    userData.Add("CN",         items["CN"]);
                    userData.Add("SN",         items["SN"]);
                    userData.Add("G",          items["G"]);
                    userData.Add("C",          items["C"]);
                    userData.Add("L",          items["L"]);
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                        userData.Add("ST",     items["ST"]);
                    userData.Add("DRFO",       items["DRFO"]);
                    userData.Add("UNDR",       items["UNDR"]);
                    userData.Add("email",      items["email"]);
                    userData.Add("SERIALNUMBER", items["SERIALNUMBER"]);
                    break;
                }

                // The live dictionary, holding every stored key, including any extra tags a form
                // save added.
                case UserEnum.ENTITY_AUTO:
                    return items;
            }

            return userData;
        }
        
        /// <summary>
        /// Returns null when every check passes and otherwise the key of the first failing field,
        /// so the order of the checks decides which field is reported when several are wrong. Every
        /// key read here for a type is one that getUserData adds for that type, so its result can
        /// be passed straight in. A dictionary missing one of those keys throws
        /// KeyNotFoundException.
        /// </summary>
        public string CheckUserDataValidity(Dictionary<string, string> dict, UserEnum userType)
        {
            switch (userType & UserEnum.ENTITY_BITS)
            {
                // Returns a text that is not one of the field keys.
                case UserEnum.ENTITY_NOT_DEFINED:
                    return "undefiend userType";

                case UserEnum.ENTITY_LEGAL_UO:
                    // A required field fails first when empty and then when its format check
                    // fails. Optional fields, here OU, T, email, SERIALNUMBER and UNDR, are
                    // checked only when they are not empty.
                    if (String.IsNullOrEmpty(dict["CN"]))
                        return "CN";
                    if (!OtherUtil.ValidFullName(dict["CN"]))
                        return "CN";
                    if (String.IsNullOrEmpty(dict["SN"]))
                        return "SN";
                    if (!OtherUtil.ValidSurname(dict["SN"]))
                        return "SN";
                    if (String.IsNullOrEmpty(dict["G"]))
                        return "G";
                    if (!OtherUtil.ValidSurname(dict["G"]))
                        return "G";
                    // ST is checked only for REGION_KYIV, the same case in which getUserData
                    // includes it.
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                    {
                        if (String.IsNullOrEmpty(dict["ST"]))
                            return "ST";
                        if (!OtherUtil.ValidSurname(dict["ST"]))
                            return "ST";
                    }
                    if (String.IsNullOrEmpty(dict["L"]))
                        return "L";
                    if (!OtherUtil.ValidSurname(dict["L"]))
                        return "L";                     
                    if (String.IsNullOrEmpty(dict["O"]))
                        return "O";
                    if (!OtherUtil.ValidFullName(dict["O"]))
                        return "O";
                    if (!String.IsNullOrEmpty(dict["OU"]))
                        if (!OtherUtil.ValidFullName(dict["OU"]))
                            return "OU";
                    if (!String.IsNullOrEmpty(dict["T"]))
                        if (!OtherUtil.ValidFullName(dict["T"]))
                            return "T";
                    if (String.IsNullOrEmpty(dict["EDRPOU"]))
                        return "EDRPOU";
                    if (!OtherUtil.ValidEDRPOU(dict["EDRPOU"]))
                        return "EDRPOU";
                    if (String.IsNullOrEmpty(dict["DRFO"]))
                        return "DRFO";
                    if (!OtherUtil.ValidDRFL(dict["DRFO"]))
                        return "DRFO";
                    if (!String.IsNullOrEmpty(dict["email"]))
                        if (!OtherUtil.ValidMailAddress(dict["email"]))
                            return "email";
                    // SERIALNUMBER is optional, but when present it must pass ValidSerialNumber,
                    // whose expected form is described in errorMessageByTag.
                    if (!String.IsNullOrEmpty(dict["SERIALNUMBER"]) && !OtherUtil.ValidSerialNumber(dict["SERIALNUMBER"]))
                            return "SERIALNUMBER";
					if (!String.IsNullOrEmpty(dict["UNDR"])) {
						if (!OtherUtil.ValidUNDR(dict["UNDR"])) {
							return "UNDR";
						}
					}
                    break;

                case UserEnum.ENTITY_LEGAL_FOP:
                    if (String.IsNullOrEmpty(dict["CN"]))
                        return "CN";
                    if (!OtherUtil.ValidFullName(dict["CN"]))
                        return "CN";
                    if (String.IsNullOrEmpty(dict["SN"]))
                        return "SN";
                    if (!OtherUtil.ValidSurname(dict["SN"]))
                        return "SN";
                    if (String.IsNullOrEmpty(dict["G"]))
                        return "G";
                    if (!OtherUtil.ValidSurname(dict["G"]))
                        return "G";
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                    {
                        if (String.IsNullOrEmpty(dict["ST"]))
                            return "ST";
                        if (!OtherUtil.ValidSurname(dict["ST"]))
                            return "ST";
                    }
                    if (String.IsNullOrEmpty(dict["L"]))
                        return "L";
                    if (!OtherUtil.ValidSurname(dict["L"]))
                        return "L";
                    // O must equal CN exactly with an ordinal, case-sensitive comparison. CN "A B"
                    // with O "A B" passes, while O "a b" or an empty O fails. Values saved from
                    // the form are already trimmed.
                    if (String.IsNullOrEmpty(dict["O"]) || !dict["O"].Equals(dict["CN"]))
                        return "O";                 
                    if (!String.IsNullOrEmpty(dict["OU"]))
                        if (!OtherUtil.ValidFullName(dict["OU"]))
                            return "OU";
                    if (String.IsNullOrEmpty(dict["EDRPOU"]))
                        return "EDRPOU";
                    if (!OtherUtil.ValidEDRPOU(dict["EDRPOU"]))
                        return "EDRPOU";
                    if (String.IsNullOrEmpty(dict["DRFO"]))
                        return "DRFO";
                    if (!OtherUtil.ValidDRFL(dict["DRFO"]))
                        return "DRFO";
                    if (!String.IsNullOrEmpty(dict["email"]))
                        if (!OtherUtil.ValidMailAddress(dict["email"]))
                            return "email";
                    if (!String.IsNullOrEmpty(dict["SERIALNUMBER"]) && !OtherUtil.ValidSerialNumber(dict["SERIALNUMBER"]))
                            return "SERIALNUMBER";
					if (!String.IsNullOrEmpty(dict["UNDR"])) {
						if (!OtherUtil.ValidUNDR(dict["UNDR"])) {
							return "UNDR";
						}
					}
                    break;

                // SN, G, DRFO and UNDR are not checked for this type, and EDRPOU is required.
                case UserEnum.ENTITY_BANK:
                    if (String.IsNullOrEmpty(dict["CN"]))
                        return "CN";
                    if (!OtherUtil.ValidFullName(dict["CN"]))
                        return "CN";
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                    {
                        if (String.IsNullOrEmpty(dict["ST"]))
                            return "ST";
                        if (!OtherUtil.ValidSurname(dict["ST"]))
                            return "ST";
                    }
                    if (String.IsNullOrEmpty(dict["L"]))
                        return "L";
                    if (!OtherUtil.ValidSurname(dict["L"]))
                        return "L";
                    if (String.IsNullOrEmpty(dict["O"]))
                        return "O";
                    if (!OtherUtil.ValidFullName(dict["O"]))
                        return "O";
                    if (!String.IsNullOrEmpty(dict["OU"]))
                        if (!OtherUtil.ValidFullName(dict["OU"]))
                            return "OU";
                    if (String.IsNullOrEmpty(dict["EDRPOU"]))
                        return "EDRPOU";
                    if (!OtherUtil.ValidEDRPOU(dict["EDRPOU"]))
                        return "EDRPOU";
                    if (!String.IsNullOrEmpty(dict["email"]))
                        if (!OtherUtil.ValidMailAddress(dict["email"]))
                            return "email";
                    if (!String.IsNullOrEmpty(dict["SERIALNUMBER"]) && !OtherUtil.ValidSerialNumber(dict["SERIALNUMBER"]))
                            return "SERIALNUMBER";
                    break;

                // DRFO is optional for this type, and no organisation field or EDRPOU is checked.
                case UserEnum.ENTITY_PHYSIC:
                    if (String.IsNullOrEmpty(dict["CN"]))
                        return "CN";
                    if (!OtherUtil.ValidFullName(dict["CN"]))
                        return "CN";
                    if (String.IsNullOrEmpty(dict["SN"]))
                        return "SN";
                    if (!OtherUtil.ValidSurname(dict["SN"]))
                        return "SN";
                    if (String.IsNullOrEmpty(dict["G"]))
                        return "G";
                    if (!OtherUtil.ValidSurname(dict["G"]))
                        return "G";
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                    {
                        if (String.IsNullOrEmpty(dict["ST"]))
                            return "ST";
                        if (!OtherUtil.ValidSurname(dict["ST"]))
                            return "ST";
                    }
                    if (String.IsNullOrEmpty(dict["L"]))
                        return "L";
                    if (!OtherUtil.ValidSurname(dict["L"]))
                        return "L";                     
                    if (!String.IsNullOrEmpty(dict["DRFO"]))
                        if (!OtherUtil.ValidDRFL(dict["DRFO"]))
                            return "DRFO";
                    if (!String.IsNullOrEmpty(dict["email"]))
                        if (!OtherUtil.ValidMailAddress(dict["email"]))
                            return "email";
                    if (!String.IsNullOrEmpty(dict["SERIALNUMBER"]) && !OtherUtil.ValidSerialNumber(dict["SERIALNUMBER"]))
                            return "SERIALNUMBER";
					if (!String.IsNullOrEmpty(dict["UNDR"])) {
						if (!OtherUtil.ValidUNDR(dict["UNDR"])) {
							return "UNDR";
						}
					}
                    break;

                // Only CN and L are required, plus ST for REGION_KYIV. Each code is optional but
                // must be valid if it is given.
                case UserEnum.ENTITY_AUTO:
                    if (String.IsNullOrEmpty(dict["CN"]))
                        return "CN";
                    if (!OtherUtil.ValidFullName(dict["CN"]))
                        return "CN";
                    if ((userType & UserEnum.REGION_MASK) == UserEnum.REGION_KYIV)
                    {
                        if (String.IsNullOrEmpty(dict["ST"]))
                            return "ST";
                        if (!OtherUtil.ValidSurname(dict["ST"]))
                            return "ST";
                    }
                    if (String.IsNullOrEmpty(dict["L"]))
                        return "L";
                    if (!OtherUtil.ValidSurname(dict["L"]))
                        return "L";                     
                    if (!String.IsNullOrEmpty(dict["EDRPOU"]))
                        if (!OtherUtil.ValidEDRPOU(dict["EDRPOU"]))
                            return "EDRPOU";
                    if (!String.IsNullOrEmpty(dict["DRFO"]))
                        if (!OtherUtil.ValidDRFL(dict["DRFO"]))
                            return "DRFO";
                    if (!String.IsNullOrEmpty(dict["UNDR"]))
                        if (!OtherUtil.ValidUNDR(dict["UNDR"]))
                            return "UNDR";
                    if (!String.IsNullOrEmpty(dict["email"]))
                        if (!OtherUtil.ValidMailAddress(dict["email"]))
                            return "email";
                    if (!String.IsNullOrEmpty(dict["SERIALNUMBER"]) && !OtherUtil.ValidSerialNumber(dict["SERIALNUMBER"]))
                            return "SERIALNUMBER";
                    break;
            }
            // Reached after a case finishes with all checks passed, or when the type matches no
            // case.
            return null;
        }

        /// <summary>
        /// Restores the same 15 defaults as the parameterless constructor. Clear runs first because
        /// Add throws ArgumentException on a key that already exists.
        /// </summary>
        public void ClearData()
        {
            items.Clear();
            items.Add("CN", "");
            items.Add("SN", "");
            items.Add("G", "");            
            items.Add("C", "UA");
            items.Add("ST", "Київ");
            items.Add("L", "");
            items.Add("EDRPOU", "");
            items.Add("DRFO", "");
            items.Add("UNDR", "");
            items.Add("O", "");
            items.Add("OU", "");
            items.Add("T", "");
            items.Add("email", "");
            items.Add("isStamp", "");
            items.Add("SERIALNUMBER", "");
        }

        /// <summary>
        /// Keys are collected first and removed in a second loop, because removing from a
        /// Dictionary while enumerating it throws InvalidOperationException. Both null and empty
        /// values are removed.
        /// </summary>
        private static void deleteEmpty(Dictionary<string, string> dict)
        {
            var emptyKeys = new List<string>();
            foreach (var item in dict)
            {
                if (String.IsNullOrEmpty(item.Value))
                    emptyKeys.Add(item.Key);
            }
            foreach (var key in emptyKeys)
            {
                dict.Remove(key);
            }
        }

        /// <summary>
        /// Blanks the personal and certificate-specific fields but keeps C, ST, L, EDRPOU, O and
        /// OU.
        /// </summary>
        private void clearSomeData()
        {
            items["CN"] = "";
            items["SN"] = "";
            items["G"] = "";
            items["DRFO"] = "";
            items["UNDR"] = "";
            items["T"] = "";
            items["email"] = "";
            items["isStamp"] = "";
            items["SERIALNUMBER"] = "";
        }

        /// <summary>
        /// Replaces every stored field with what the form shows. items is emptied first, so only
        /// tags present on the form remain, and the defaults are not restored. Text boxes are read
        /// first, then combo boxes, then check boxes, and a later control with the same tag
        /// overwrites an earlier one. Controls with a null or empty Tag are skipped, and a
        /// non-string Tag makes the cast throw InvalidCastException.
        /// </summary>
        public void saveDataFromForm(Grid root)
        {
            items.Clear();
            foreach (TextBox ctrl in VisualHelper.FindVisualChildren<TextBox>(root))
            {
                if (!String.IsNullOrEmpty((String)ctrl.Tag))
                {
                    // Text is trimmed, so " UA " is stored as "UA".
                    items[(String)ctrl.Tag] = ctrl.Text.Trim();
                }
            }

            foreach (ComboBox ctrl in VisualHelper.FindVisualChildren<ComboBox>(root))
            {
                if (!String.IsNullOrEmpty((String)ctrl.Tag))
                {
                    items[(String)ctrl.Tag] = ctrl.Text.Trim();
                }
            }

            foreach (CheckBox ctrl in VisualHelper.FindVisualChildren<CheckBox>(root))
            {
                if (!String.IsNullOrEmpty((String)ctrl.Tag))
                {
                    // IsChecked is a bool?, so this stores "true", "false", or "" when the box is
                    // indeterminate and the value is null.
                    items[(String)ctrl.Tag] = ctrl.IsChecked.ToString().ToLower();
                }
            }
        }

        /// <summary>
        /// Finds the first text box, or failing that the first combo box, whose Tag equals the
        /// given tag, shows that tag's message, focuses the control and returns true. An empty tag
        /// or "ST" returns false without a message, and so does a tag with no matching control.
        /// </summary>
        public Boolean focusOnTaggedControl(Grid root, String tag)
        {
            if (String.IsNullOrEmpty(tag))
                return false;

            if (tag == "ST")
                return false;

            foreach (TextBox ctrl in VisualHelper.FindVisualChildren<TextBox>(root))
            {
                if (tag == (String)ctrl.Tag)
                {
                    // ShowDialog blocks, so focus moves only after the user closes the message.
                    new MessagePage{ErrorText = {Text = errorMessageByTag(tag)}}.ShowDialog();
                    ctrl.Focus();
                    return true;
                }
            }

            foreach (ComboBox ctrl in VisualHelper.FindVisualChildren<ComboBox>(root))
            {
                if (tag == (String)ctrl.Tag)
                {
                    new MessagePage{ErrorText = {Text = errorMessageByTag(tag)}}.ShowDialog();
                    ctrl.Focus();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps each field key that CheckUserDataValidity can report to a user-facing message. ST
        /// has no entry here, and unknown tags fall back to a text that includes the tag itself.
        /// </summary>
        private String errorMessageByTag(String tag)
        {
            switch (tag)
            {
                case "CN":
                    return "Некоректне повне ім'я підписувача.";
                case "L":
                    return "Некоректне місто підписувача.";
                case "SN":
                    return "Некоректне прізвище підписувача.";
                case "G":
                    return "Некоректне ім'я, по батькові підписувача.";
                case "DRFO":
                    return "Коректний код РНОКПП користувача складається із 10 цифр.\nЗа відсутності РНОКПП вкажіть серію та номер паспорту у форматі \nвід 2 до 8 літер серії паспорта (за наявності) та 6 або 9 цифр номера паспорта.";
                case "UNDR":
                    return "Коректний номер у ЄДДР містить послідовність з 8 цифр, символу «-» та 5 цифр.";
                case "EDRPOU":
                    return "Коректний код ЄДРПОУ користувача містить 8, 9 або 10 цифр.\nЗа відсутності ЄДРПОУ вкажіть серію та номер паспорту у форматі \nвід 2 до 8 літер серії паспорта (за наявності) та 6 або 9 цифр номера паспорта.";
                case "email":
                    return "Вказана електронна адреса не є коректною.";
                case "O":
                    return "Некоректна назва організації.";
                case "OU":
                    return "Некоректна назва підрозділу.";
                case "T":
                    return "Некоректна назва посади.";
                case "SERIALNUMBER":
                    return "Коректний серійний номер має формат UA-XXXXXXXX-YY, де YY - від 1 до 4 цифр.";
                default:
                    return "Error tag = " + tag;
            }
        }
    }
}
