namespace EltaRio
{
    /// <summary>  Типы объектов  </summary>
    public enum UserEnum
    {
        /// <summary>
        /// These aliases share values with the names above, so a switch cannot list an alias and
        /// its original as separate cases.
        /// </summary>
        Undef = 0,         //Пользователь не определен
        PhisAsLegal = 1,   //Физическим лицо, выступающим от имени юридического лица
        FOP = 2,           //Физическое лицо, зарегистрированное в качестве ИП
        Legal = 3,         //Юридическое лицо
        Phis = 4,          //Физическое лицо
        All = 5,           //актуально для корня каталога - в него включены все узлы
        Capital = 8,       //!!актуально для параметров печати

        ENTITY_NOT_DEFINED = Undef,
        ENTITY_LEGAL_UO = PhisAsLegal,
        ENTITY_LEGAL_FOP = FOP,
        ENTITY_BANK = Legal,
        ENTITY_PHYSIC = Phis,
        ENTITY_AUTO = All,
        /// <summary>
        /// ENTITY_BITS keeps only bits 0-2, enough for the type codes 0..5, and drops the region
        /// flag: (Legal | Capital) = 11, and 11 &amp; 7 = 3 = Legal.
        /// </summary>
        ENTITY_BITS = 7,     //тип пользователя
        /// <summary>
        /// Capital (8) lies above ENTITY_BITS, so it can be OR-ed onto any type code without
        /// changing the type.
        /// </summary>
        REGION_MASK = Capital,
        REGION_KYIV = Capital //в данных есть область (ST): ее ждет KeyManager.GenRequest вне Києва и Севастополя
    }

    /// <summary>  Причины аннулирования сертификата  </summary>
    public enum CRLRequestReason
    {
        Unspecified = 0,       //Нет указанной причины
        KeyCompromise = 1,     //Скомпрометирован ключ
        CACompromise = 2,      //Скомпрометирован УЦ
        AffiliationChanged = 3,//Изменилась принадлежность
        Superseded = 4,        //сертификат заменен
        CessationOfOperation = 5,//Прекращено использование
        CertificateHold = 6,   //сертификат в "холде"
        PrivilegeWithdrawn = 7,//Лишен полномочий
        RemoveFromCRL = 8,     //Удалить из списка отозванных сертификатов,
        Reissue = 9            //Перевыпуск
    }

    /// <summary>  Коды ошибок  </summary>
    public enum ErrorCodes
    {
        ERR_BAD_PKCS11DLL = 1,
        ERR_SLOT_NOT_FOUND = 2,
        ERR_WRONG_SIGNKEY_LENGTH = 3,
        ERR_WRONG_ENCKEY_LENGTH = 4,
        ERR_WRONG_KEY_LENGTH = 5,
        ERR_KEY_BY_CERT_NOT_FOUND = 6,
        ERR_CANCELED_BY_USER = 7,
        ERR_BAD_ARG = 8,
        ERR_BAD_PFX_FILE = 9,
        ERR_TOKEN_MEMORY = 10,
        ERR_GEN_KEY = 11,
        ERR_TOKEN_DISCONNECTED = 12,
        ERR_WRONG_TSP_URL = 13,
        ERR_USAGE_KEY = 14,
        ERR_CHAIN_NOT_FOUND = 15
    }

    /// <summary>  Режимы единственного экземпляра приложения  </summary>
    public enum SingleInstanceModes
    {
        NotInited,
        ForEveryUser
    }
}
