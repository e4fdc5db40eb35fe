using System;

using BridaVia.PrivateKeys;
using BridaVia.Certificates;
using BridaVia.Transport;


namespace BridaVia.KeyStores
{
    /// <summary>
    /// Абстрактный класс-интерфейс для хранилищ ключей и сертификатов
    /// 
    /// Важно отметить, что большинство методов пользовательского уровня принимают аргумент slot (номер слота),
    /// служащий для указания тех слотов, с которыми нужно работать. Если для adr. передается отрицательное число
    /// (например, -1), то действие относится к текущему "виртуальному" слоту, который автоматически меняется, 
    /// если использовать метод KeyStore::findSlot() или KeyStore::enumSlots() (номер выставляется внутри)
    /// 
    /// </summary>
    public class KeyStore{

		/// <summary>
		/// Флаги для определения назначения ключей/сертификатов
		/// 
		/// Используются как битовая маска, то есть, это не метки по одной, перед применением
		/// нужно просуммировать нужные ссылки
		/// </summary>
		public const uint USAGE_ALL = 0;		// все типы

		/// <summary>
		/// Ключ для подписи (aka не для VKO)
		/// </summary>
		public const uint USAGE_SIGN = 1;		// для подписи

		/// <summary>
		/// ключ для выработки согласованого ключа (aka не для подписи)
		/// </summary>
		public const uint USAGE_ENCRYPT = 2;	// для ключа

		/// <summary>
		/// Сертификаты для проверки подписи (aka CA)
		/// </summary>
		public const uint USAGE_CA = 4;		// CA-сертификат

		/// <summary>
		/// Флаг обязательной записи ключевого слота (то есть, если все операции прошли нормально,
		/// хранилище само его запишет в соответствующее место - или файл, или БД, и так далее).
		/// Если KeyStore::updateSlot() недоступно или записать оттуда ничего нельзя (например, слот - это смарт-карта
		/// и новые ключи он генерирует в RAM сам), функция возвращает false, если же это поведение вообще не требуется,
		/// тоже возвращает true
		/// </summary>
		public const uint  SLOTF_NEED_UPDATE = 0x00000008;

		// остальные флаги
		
		/// <summary>
		/// показывает, что до блокировки pin-кода осталось мало попыток (1 до блокировки)
		/// </summary>
		public const uint SLOTF_PIN_COUNT_LOW = 0x00100000;

		/// <summary>
		/// показывает, что осталась последняя попытка ввода пина
		/// </summary>
		public const uint SLOTF_PIN_FINAL_TRY = 0x00200000;

		/// <summary>
		/// показывает, что пин уже заблокирован
		/// </summary>
		public const uint SLOTF_PIN_LOCKED = 0x00400000;


		// ============================= слот KeyStore ================================================
		//
		// слотом хранилища называют некоторый однородный блок ключей и сертификатов (не обязательно постоянно
		// расположенных в памяти). Например, связка DAT-файлов или некоторый токен. Каждое хранилище не обязано 
		// поддерживать более одного слота вообще; если же слоты доступны, то они присутствуют в системе 
		// одновременно и могут обрабатываться независимо.
		//




		/// <summary>
		/// Login в хранилище
		/// 
		/// Если аргумент slot не равен -1, метод логинит указанный слот, при несовпадении пароля происходит ошибка,
		/// иначе же команда успешно логинит сразу все слоты. В последнем случае при отрицательном результате
		/// первые неправильные слоты разлогиниваются, до исключения дойдет только дело.
		/// </summary>
		/// <param name="slot">номер слота (если равен -1, то input данные форсируются для ВСЕХ слотов хранилища)</param>
		/// <param name="password">пароль. Если не задан, то RTL спрашивает пароль через свои методы ввода</param>
		public virtual void login(int slot, string password)
        {
            // Every member of this base class throws KeyStoreNotImplementedException until a
            // subclass overrides it, except setSlotProperty, which returns false. Callers must
            // expect this exception for any feature a store does not provide.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Выход из хранилища
		/// </summary>
		/// <param name="slot">номер слота</param>
		public virtual void logout(int slot)
        {
            // There is no default here either; a store without a login step still has to override
            // this to avoid the exception.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Определить вошел ли пользователь в хранилище
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <returns>true - пользователь вошел</returns>
		public virtual bool isLoggedIn(int slot)
        {
            // Throws instead of returning false, so this default cannot tell a caller that no
            // login exists.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// сменить пароль хранилища
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="oldPassword">старый пароль (если не указан, то запрашиваем пароль пользователя - login())</param>
		/// <param name="newPassword">новый пароль (запрашивается при смене пароля)</param>
		public virtual void changePassword(int slot, string oldPassword, string newPassword)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// найти слот по идентификатору хранилища
		/// </summary>
		/// <param name="idString">идентификатор (wildcards не раставляются). При @ в начале для описания - нестрогое сравнение первых букв</param>
		/// <returns>-1, если не найдено, номер слота иначе</returns>
		public virtual int findSlot(string idString)
        {
            // Through KeyStoreDAT, a failed search raises KeyStoreNotFoundException rather than
            // returning -1, so callers should handle both outcomes.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Найти слот, содержимое которого удовлетворяет условию
		/// 
		/// получив слот можно импортировать в него необходимый контент и работать с ним уже напрямую
		/// </summary>
		/// <param name="cert">сертификат в объектном виде (используется только его идентификатор, его же извлечь можно из хранилища функцией getCertificate())</param>
		/// <returns>-1, если не найдено, номер слота иначе</returns>
		public virtual int findSlot(Certificate cert)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// найти слот по идентификатору сертификата
		/// </summary>
		/// <param name="derCertIdentifier">SubjectKeyIP или DER-encoded IssuerAndSerial</param>
		/// <returns>-1, если не найдено, номер слота иначе</returns>
		public virtual int findSlot(byte[] derCertIdentifier)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Перечислить слоты хранилища
		/// </summary>
		/// <param name="rescan">у слотов с динамическими метками (токены) обновить информацию</param>
		/// <returns>массив номеров слотов. Номер слота вовсе необязательно состоит из идеального диапазона; например, .NET позволяет хранилища переходящие (не привязанного к процессу); в принципе, можно без проблем их разделить.</returns>
		public virtual int[] enumSlots(bool rescan)
        {
            // Slot numbers need not run from 0 without gaps, so iterate over the returned array
            // rather than counting.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Список ключевых меток в слоте
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <returns>массив меток</returns>
		public virtual string[] enumLabels(int slot)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// установить свойство слота (??)
		/// 
		/// В принципе, мы можем задать любое свойство с именем в зависимости от типа хранилища. Например, у DAT есть 
		/// UI-свойства типа "CHECK_CA_REVOCATION", однако, если свойства нет, функция ничего не делает
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="propertyName">имя свойства</param>
		/// <param name="propertyValue">значение (C v 2.6.x - только строковый тип)</param>
		/// <returns>true, если свойство успешно задано или найдено (не важно!); false - если свойство отсутствует</returns>
		public virtual bool setSlotProperty(int slot, string propertyName, string propertyValue)
        {
            // The only default that does not throw. Returning false means the property is unknown,
            // so a store without properties ignores every call.
            return false;
        }

		/// <summary>
		/// Получить информацию о слоте
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <returns>информация о слоте</returns>
		public virtual SlotInfo getSlotInfo(int slot)
        {
            throw new KeyStoreNotImplementedException();
        }
		 

		/// <summary>
		/// получить секретный ключ по идентификатору сертификата.
		/// 
		/// Такой вызов требует, чтобы будущий сертификат этого ключа был хранильщику известен;
		/// в принципе, то же самое можно сделать, когда у нас есть имя метки, но не всегда,
		/// поскольку у ключей (сертификатов) нет обязательного однозначного поля "метка". Например,
		/// метод используется при подписании, когда мы получаем, например, сертификат от сервера TSP
		/// 
		/// Вызов не генерирует ключа и работает только в ручном режиме.
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="cert">сертификат ключа (если не задан, то все равно работаем только с метками)</param>
		/// <returns>объектное описание PrivateKey (с привязкой к слоту); может использоваться в "ручном" режиме использования хранилищ</returns>
		public virtual PrivateKey getPrivateKey(int slot, Certificate cert)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// получить секретный ключ по идентификатору сертификата
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="derCertIdentifier">идентификатор сертификата - SubjectKeyIP или DER-encoded IssuerAndSerial</param>
		/// <returns>секретный ключ</returns>
		public virtual PrivateKey getPrivateKey(int slot, byte[] derCertIdentifier)
        {
            // derCertIdentifier is either a SubjectKeyIdentifier or a DER IssuerAndSerial.
            // KeyStoreDAT tells them apart by a leading 0x04, the OCTET STRING tag.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// получить секретный ключ по метке
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="label">метка с размещенным секретным ключом</param>
		/// <returns>объектное описание PrivateKey (с привязкой к слоту); может использоваться в "ручном" режиме использования хранилищ</returns>
		public virtual PrivateKey getPrivateKey(int slot, string label)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Сгенерировать секретный ключ и записать его в хранилище
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="label">метка, которой нужно озаглавить ключ</param>
		/// <param name="allowEncryption">разрешить операцию шифрования (для сертификата); по умолчанию запрещена. Если разрешено, то ключ может использоваться (в алгоритме не против такого использования) и для шифрования (например, в рамках конвертов КриптоПро)</param>
		/// <param name="algOid">алгоритм ключа</param>
		/// <param name="keyLength">длина ключа</param>
		/// <param name="keyParams">параметры алгоритма (DER-encoded)</param>
		/// <returns>объектное описание PrivateKey (с привязкой к слоту); может использоваться в "ручном" режиме использования хранилищ</returns>
		public virtual PrivateKey generatePrivateKey(int slot, string label, bool allowEncryption, 
				string algOid, int keyLength, byte[] keyParams)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Сформировать в хранилище секретный ключ по шаблонному сертификату
		/// 
		/// Если шаблонный сертификат является flagged-сертификатом для генератора
		/// (то есть, содержит указание алгоритма генерации известными nid или oid)
		/// или одна из desRef-записей указывает, что в сертификате явно содержится
		/// описание параметров алгоритма.
		/// 
		/// Обычно используется при operate-over-csr режиме загрузки сертификатов по локальным вызовам.
		/// Параметры крипто-алгоритма берутся из поля "метка" сертификата (если это сертификат в chain-
		/// формате, то можно применить промежуточный сертификат с меткой (friendlyName), указывающей на
		/// алгоритм, остальные не трогаем).
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="label">метка, которой нужно озаглавить ключ</param>
		/// <param name="templateCert">сертификат-образец (шаблон), на основе которого генерируеся ключ нужного типа</param>
		/// <returns>объектное описание PrivateKey (с привязкой к слоту); может использоваться в "ручном" режиме использования хранилищ</returns>
		public virtual PrivateKey generatePrivateKeyByTemplate(int slot, string label, Certificate templateCert)
        {
            throw new KeyStoreNotImplementedException();
        }


		/// <summary>
		/// удалить криптоключ из хранилища
		/// 
		/// Обычный вызов PrivateKey::destroy() в таком случае также работать будет (форвардно),
		/// но в некоторых случаях (например, смарт-карты) ему нужно передать конкретный стор
		/// для проведения процедур. Этот метод просто явно уточняет, в каком хранилище ничего сделать нельзя.
		/// 
		/// После этой процдедуры нельзя выполнять никаких операций с объектом PrivateKey.
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="privKey"></param>
		public virtual void deleteKeyEntry(int slot, PrivateKey privKey)
        {
            // Once this returns, the PrivateKey object must not be used for any further operation.
            throw new KeyStoreNotImplementedException();
        }


		/// <summary>
		/// Извлечь сертификат для ключа в стор
		/// 
		/// Для исправления ошибок (например, по-русски они просятся) есть метод KeyStore::updateSlot().
		/// </summary>
		/// <param name="nslot">номер слота (-1 - любой)</param>
		/// <param name="privKey">ключ</param>
		/// <returns>найденный сертификат или null, если такового не обнаружено</returns>
		public virtual Certificate getCertificate(int nslot, PrivateKey privKey)
        {
            // nslot -1 means any slot. Under the contract above, no match gives null rather than
            // an exception.
            throw new KeyStoreNotImplementedException();
        }


		/// <summary>
		/// Перечислить сертификаты в слоте
		/// </summary>
		/// <param name="nslot">номер слота (-1 - все слоты)</param>
		/// <param name="withKeyOnly">показывать только сертификаты, для которых есть ключи</param>
		/// <param name="usageFlags">флаги назначения сертификата (битовая маска из USAGE_ELEM). Если 0, то все сертификаты</param>
		/// <param name="algOidPrefix">показывать только сертификаты с алгоритмами этого типа (null - все сертификаты). Например, если "1.2.", то Диффи-Хеллман, а Гост не покажет.</param>
		/// <returns>сертификаты (массив) или null, если таковых не существует</returns>
		public virtual Certificate[] getCertificates(int nslot, bool withKeyOnly, 
                     uint usageFlags, string algOidPrefix)
        {
            // usageFlags is a mask of the USAGE_ constants, and USAGE_ALL (0) applies no usage
            // filter.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Найти цепочку сертификатов для шифрования или расшифрования
		/// 
		/// Обычно, сертификаты просто ищутся по полям ssubject-ssubject или sissuer-sissuer, но 
		/// при равенстве они могут различаться по времени и, таким образом, RTL показывает
		/// обнаруженный сертификат. Кроме этого, если сертификат один, то также существует поиск 
		/// сертификатов в папке Slot.searchCertDir() (по умолчанию) по базе AKI (идентификатору subjectKeyIP).
		/// 
		/// Как минимум, цепочка сертификатов будет содержать один сертификат.
		/// </summary>
		/// <param name="cert">сертификат получателя</param>
		/// <returns>цепочка сертификатов или null, в случае ошибки</returns>
		public virtual Certificate[] getCertificateChain(Certificate cert)
        {
            // KeyStoreDAT's override returns only the issuers above cert, and an empty array when
            // cert is self-signed.
            throw new KeyStoreNotImplementedException();
        }


		/// <summary>
		/// записать сертификат в стор
		/// 
		/// после этой операции PrivateKey считается привязанным к слоту, это нормально.
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="privKey">ключ генерации сертификата</param>
		/// <param name="cert">сертификат</param>
		public virtual void setCertificate(int slot, PrivateKey privKey, Certificate cert)
        {
            // After this call the PrivateKey counts as bound to the slot.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Присоединить цепочку сертификатов к ключу
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="privKey">ключ генерации сертификата</param>
		/// <param name="certs">цепочка сертификатов</param>
		public virtual void setCertificateChain(int slot, PrivateKey privKey, Certificate[] certs)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// найти идентификатор по метке
		/// 
		/// 
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <param name="label">метка</param>
		/// <returns>ключевой идентификатор или null, если ключ отсутствует</returns>
		public virtual byte[] getKeyIdentifier(int slot, string label)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Найти ассоциированные с контентом сертификаты для слота по локальным путям
		/// 
		/// Этот метод ориентирован на поиск по файловой системе. Такая операция поддерживается обычными DAT-файлами.
		/// 
		/// 
		/// </summary>
		/// <param name="nslot">номер слота (-1 - все слоты)</param>
		/// <param name="pathList">список путей для поиска (через Path.PathSeparator, аналогично CLASSPATH), 
		/// поддерживается рекурсивный поиск - если в имени папки есть "*", то подпапки просматриваются рекурсивно</param>
		/// <returns>число найденных сертификатов</returns>
		public virtual int findAssociatedCertificates(int nslot, string pathList)
        {
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// Найти ассоциированные с контентом сертификаты для слота по удаленным путям
		/// 
		/// Этот метод работает через другие транспортные механизмы (http, ldap), но критерии поиска отличаются.
		/// 
		/// 
		/// </summary>
		/// <param name="nslot">номер слота (-1 - все слоты)</param>
		/// <param name="transport">транспортный слой RTL (UriTransport) - для доступа через ссылки</param>
		/// <param name="urlList">список URL (разделитель - Uri.UriSchemeSeparator) для идентификации. Пустые позиции просто заполняются пустой строкой в результате работы (это actually reference NULL) .</param>
		/// <returns>true - найдены, false - ничего не найдено</returns>
		public virtual int findAssociatedCertificatesByCMP(int nslot, UriTransport transport, string urlList)
        {
            // The int result is a count; KeyStoreDAT sums the counts of all matched slots.
            throw new KeyStoreNotImplementedException();
        }


		/// <summary>
		/// Записать ассоциированные сертификаты в локальный путь (совместимо с findAssociatedCertificates(.., pathList)
		/// </summary>
		/// <param name="nslot">номер слота (-1 - все слоты)</param>
		/// <param name="folderPath">путь к папке слота</param>
		public virtual void storeAssociatedCertificates(int nslot, string folderPath)
        {
            throw new KeyStoreNotImplementedException();
        }
		

		/// <summary>
		/// получить DER-описание хранилища (или null, для динамического типа, который не может быть представлен)
		/// </summary>
		/// <param name="slot">номер слота</param>
		/// <returns>DER-описание хранилища (можно записать в файл и перечитать через BridaVia::Container::openStorage)</returns>
		public virtual byte[] getEncoded(int slot)
        {
            // null is the documented result for a store that cannot be represented in DER.
            throw new KeyStoreNotImplementedException();
        }

		/// <summary>
		/// обновить данные в слоте на стандартном носителе
		/// 
		/// Данные соответствуют слоту, перечисленному в enumSlots, однако методу можно и не делать
		/// акцент на слоте именно в таком порядке
		/// </summary>
		/// <param name="slot">номер слота (-1 для обновления всех слотов хранилища)</param>
		public virtual void updateSlot(int slot)
        {
            // -1 asks for all slots, but KeyStoreDAT's override accepts only an existing slot
            // index.
            throw new KeyStoreNotImplementedException();
        }

    }
}
