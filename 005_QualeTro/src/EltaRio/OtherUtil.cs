using System;
using System.Text.RegularExpressions;

namespace EltaRio
{
    /// <summary>
    ///     Проверки полей данных пользователя (правила - в сообщениях UserDataContainer.errorMessageByTag).
    /// </summary>
    public static class OtherUtil
    {
        // серия паспорта (от 2 до 8 букв, если есть) и 6 или 9 цифр номера
        const string Passport = @"(\p{L}{2,8})?(\d{6}|\d{9})";

        /// <summary> Полное имя, название организации, подразделения, должности: до 64 печатных знаков, хотя бы одна буква </summary>
        public static bool ValidFullName(string value)
        {
            // \p{C} excludes control, format and unassigned characters; the second match needs a
            // letter, so "1234" fails.
            return Regex.IsMatch(value, @"^[^\p{C}]{1,64}$") && Regex.IsMatch(value, @"\p{L}");
        }

        /// <summary> Фамилия, имя и отчество, город, область: буквы, пробел, дефис, апостроф, точка; до 64 знаков </summary>
        public static bool ValidSurname(string value)
        {
            // It must start with a letter, and the total length is 1 to 64. Three apostrophe forms
            // are accepted.
            return Regex.IsMatch(value, @"^\p{L}[\p{L} '’ʼ.\-]{0,63}$");
        }

        /// <summary> Код ЄДРПОУ: 8, 9 или 10 цифр, иначе серия и номер паспорта </summary>
        public static bool ValidEDRPOU(string value)
        {
            // The bare-digit branch accepts 8 to 10 digits. The passport branch accepts an
            // optional 2 to 8 letter series and 6 or 9 digits, for example "АБ123456".
            return Regex.IsMatch(value, @"^(\d{8,10}|" + Passport + ")$");
        }

        /// <summary> РНОКПП: 10 цифр, иначе серия и номер паспорта </summary>
        public static bool ValidDRFL(string value)
        {
            // Besides 10 digits, 6 or 9 bare digits also pass through the passport branch.
            return Regex.IsMatch(value, @"^(\d{10}|" + Passport + ")$");
        }

        /// <summary> Номер записи в ЄДДР: 8 цифр, «-», 5 цифр </summary>
        public static bool ValidUNDR(string value)
        {
            return Regex.IsMatch(value, @"^\d{8}-\d{5}$");
        }

        /// <summary> Адрес электронной почты: имя@домен.зона </summary>
        public static bool ValidMailAddress(string value)
        {
            return Regex.IsMatch(value, @"^[^@\s]+@[^@\s.]+(\.[^@\s.]+)+$");
        }

        /// <summary> Серийный номер: UA-XXXXXXXX-YY, где X - 8 цифр, YY - от 1 до 4 цифр </summary>
        public static bool ValidSerialNumber(string value)
        {
            // The "UA" prefix is case-sensitive: "UA-12345678-1" passes and "ua-12345678-1" fails.
            return Regex.IsMatch(value, @"^UA-\d{8}-\d{1,4}$");
        }

        /// <summary> Шестнадцатеричная строка (без разделителей); для null - пустая </summary>
        public static string ByteArrayToStringHex(byte[] data)
        {
            // Convert.ToHexString gives uppercase without separators, so {0x0A, 0xFF} becomes
            // "0AFF".
            return data == null ? "" : Convert.ToHexString(data);
        }
    }
}
