/*
 * Holds the program's connection, certificate-store and permission settings and stores them as XML
 * in a file under the user's ApplicationData folder. Settings keeps each permission twice: a
 * lowercase "true"/"false" string property that XmlSerializer writes and reads, and a public bool
 * field that is left out of the XML and kept in step by the string setters. SettingsWork owns one
 * Settings instance. LoadConfig either deserializes the existing file or fills in defaults, and
 * after a successful read or a default save the file is written back through SaveConfig. A fresh
 * Settings has no web API host, port or store paths, so SetDefaults or a successful load must come
 * before reading those properties or saving.
 */
namespace EltaRio
{
    using System;
    using System.IO;
    using System.Xml.Serialization;
    using System.Net;

    /// <summary>
    /// Serializable class with program's settings. Includes all internet connection settings, path to storages. (Ver 3.0)
    /// </summary>
    [Serializable]
    public class Settings
    {
        #region Поля

        /// <summary>
        /// Backing strings for the permission properties. XmlSerializer skips private fields, so
        /// these values reach the XML only through the public string properties further down.
        /// </summary>
        private string _SaveReq;

        private string _CanRevoke;

        private string _CanBlock;

        private string _CanResume;

        private string _CanReissue;

        /// <summary>
        /// NonSerialized affects binary serialization and XmlIgnore affects XmlSerializer. These
        /// values still reach the XML through the public properties that wrap these fields.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]        
        private string _webapihost;

        [NonSerialized]
        [XmlIgnore]        
        private string _webapiport;

        [NonSerialized]
        [XmlIgnore]        
        private string _pfxdirpath;

        /// <summary>
        /// Bool mirror of SaveReq for callers to test directly. It is not written to the XML and is
        /// rebuilt each time the SaveReq setter runs, including when the file is deserialized.
        /// </summary>
        [NonSerialized]
        [XmlIgnore]
        public bool bSaveReq;

        [NonSerialized]
        [XmlIgnore]        
        private string _recipdirpath;

        [NonSerialized]
        [XmlIgnore]
        public bool bCanReissue;

        [NonSerialized]
        [XmlIgnore]
        public bool bCanBlock;

        [NonSerialized]
        [XmlIgnore]
        public bool bCanResume;

        [NonSerialized]
        [XmlIgnore]
        public bool bCanRevoke;

        #endregion
      
        /// <summary>
        /// Default constructor.
        /// </summary>
        public Settings()
        { }

        /// <summary>
        /// Set defult value for Settings
        /// </summary>
        public void SetDefaults()
        {
            // Assigns through the property setters, so the host, port and path checks run.
            // Afterwards the object can be serialized without the guarded getters throwing.
            ProxyHost = "";
            ProxyPort = 0;
            WebApiHost = "id.webapi.example";
            WebApiPort = "8084";
            TSPServerUrl = "http://203.0.113.10:9881/tsp/tsp.aspx";
            AlgOidPrefix = "1.2.804";
            ProxyLogin = "";
            ProxyPass = "";
            SystemProxy = false;
            SignKeyLength = 257;
            EncKeyLength = 431;

            // These are the same folders the path properties substitute when they are given an
            // empty string.
            PfxDirPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\PfxCertificates";
            RecipDirPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\RecepientsCertificates";

            // Writes the backing strings directly and then converts them, giving the same
            // string/bool pairs the public setters would produce; for example "true" for CanRevoke
            // gives bCanRevoke true.
            _SaveReq = "false";
            bSaveReq = Convert.ToBoolean(SaveReq);

            _CanRevoke = "true";
            _CanResume = "false";
            _CanReissue = "false";
            _CanBlock = "false";

            bCanRevoke = Convert.ToBoolean(CanRevoke);
            bCanResume = Convert.ToBoolean(CanResume);
            bCanReissue = Convert.ToBoolean(CanReissue);
            bCanBlock = Convert.ToBoolean(CanBlock);

            ReqSecondCert = true;
            AddSigner = true;
        }

        #region Коннект к интернет

        /// <summary>
        /// Прокси сервер адрес.
        /// </summary>
        public string ProxyHost { get; set; }

        /// <summary>
        /// Прокси сервер порт.
        /// </summary>
        public int ProxyPort { get; set; }

        /// <summary>
        /// Прокси сервер логин
        /// </summary>
        public string ProxyLogin { get; set; }

        /// <summary>
        /// Прокси сервер пароль
        /// </summary>
        public string ProxyPass { get; set; }

        /// <summary>
        /// Использование системных настроек прокси сервера
        /// </summary>
        public bool SystemProxy { get; set; }

        /// <summary>
        /// Both accessors throw on null or empty, so the getter fails until SetDefaults or
        /// deserialization has set a value. XmlSerializer reads this getter when saving, and an
        /// empty element in the file makes deserialization fail.
        /// </summary>
        public string WebApiHost
        {
            get
            {
                if (_webapihost == null || _webapihost == string.Empty)
                {
                    throw new Exception();
                }
                return _webapihost;
            }
            set
            {
                if (value == null || value == string.Empty)
                {
                    throw new Exception();
                }
                _webapihost = value;
            }
        }


        /// <summary>
        /// Kept as a string and guarded the same way as WebApiHost, so the same set-before-read
        /// rule applies.
        /// </summary>
        public string WebApiPort
        {
            get
            {
                if (_webapiport == null || _webapiport == string.Empty)
                {
                    throw new Exception();
                }
                return _webapiport;
            }
            set
            {
                if (value == null || value == string.Empty)
                {
                    throw new Exception();
                }
                _webapiport = value;
            }
        }

        public string TSPServerUrl { get; set; }

        public string AlgOidPrefix { get; set; }

        #endregion

        #region Default key length

        public int SignKeyLength { get; set; }

        public int EncKeyLength { get; set; }

        #endregion

        #region Пути до хранилищ сертификатов

        /// <summary>
        /// Either accessor replaces an empty value with the default folder, so an empty XML element
        /// loads as the default path and is saved back as that path. Only null throws, which is the
        /// state of a Settings that has been neither defaulted nor loaded.
        /// </summary>
        public string PfxDirPath
        {
            get
            {
                if (_pfxdirpath == null)
                {
                    throw new Exception();
                }
                if (_pfxdirpath == string.Empty)
                {
                    _pfxdirpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\PfxCertificates";
                }
                return _pfxdirpath;
            }
            set
            {
                if (value == null)
                {
                    throw new Exception();
                }
                if (value == string.Empty)
                {
                    _pfxdirpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\PfxCertificates";
                    return;
                }
                _pfxdirpath = value;
            }
        }

        /// <summary>
        /// Same rules as PfxDirPath, with the recipients' certificate folder as the default.
        /// </summary>
        public string RecipDirPath
        {
            get
            {
                if (_recipdirpath == null)
                {
                    throw new Exception();
                }
                if (_recipdirpath == string.Empty)
                {
                    _recipdirpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\RecepientsCertificates";
                }
                return _recipdirpath;
            }

            set
            {
                if (value == null)
                {
                    throw new Exception();
                }
                if (value == string.Empty)
                {
                    _recipdirpath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\RecepientsCertificates";
                    return;
                }
                _recipdirpath = value;
            }
        }

        #endregion

        #region Permision to save req

        /// <summary>
        /// The setter lowercases the value, then parses it with Convert.ToBoolean, which accepts
        /// only "true" or "false" in any case, with surrounding whitespace allowed. "True" is
        /// stored as "true" and sets bSaveReq true. "yes" is stored and then throws
        /// FormatException, which leaves the bool unchanged. Null throws before either field is
        /// touched.
        /// </summary>
        public string SaveReq
        {
            get
            {
                return _SaveReq;
            }
            set
            {
                _SaveReq = value.ToLower();
                bSaveReq = Convert.ToBoolean(_SaveReq);
            }
        }

        #endregion

        #region Permission to reissue

        /// <summary>
        /// Follows the SaveReq pattern and keeps bCanReissue in step with the stored string.
        /// </summary>
        public string CanReissue
        {
            get
            {
                return _CanReissue;
            }
            set
            {
                _CanReissue = value.ToLower();
                bCanReissue = Convert.ToBoolean(_CanReissue);
            }
        }

        #endregion

        #region Permission to block

        /// <summary>
        /// Same lowercase-and-parse pattern as SaveReq, driving bCanBlock.
        /// </summary>
        public string CanBlock
        {
            get
            {
                return _CanBlock;
            }
            set
            {
                _CanBlock = value.ToLower();
                bCanBlock = Convert.ToBoolean(_CanBlock);
            }
        }

        #endregion

        #region Permission to resume

        /// <summary>
        /// Same lowercase-and-parse pattern as SaveReq, driving bCanResume.
        /// </summary>
        public string CanResume
        {
            get
            {
                return _CanResume;
            }
            set
            {
                _CanResume = value.ToLower();
                bCanResume = Convert.ToBoolean(_CanResume);
            }
        }

        #endregion

        #region Permission to revoke

        /// <summary>
        /// Same lowercase-and-parse pattern as SaveReq, driving bCanRevoke.
        /// </summary>
        public string CanRevoke
        {
            get
            {
                return _CanRevoke;
            }
            set
            {
                _CanRevoke = value.ToLower();
                bCanRevoke = Convert.ToBoolean(_CanRevoke);
            }
        }

        #endregion

        #region GetSettingProxy

        /// <summary>
        /// Генерация прокси-класса из настроек для любого сервера.
        /// </summary>
        /// <returns></returns>
        public IWebProxy GetSettingProxy()
        {
            // Returns null when no host is set. SystemProxy is not consulted anywhere in this
            // method.
            if (String.IsNullOrEmpty(ProxyHost))
                return null;

            var proxy = (IWebProxy)new WebProxy(ProxyHost, ProxyPort);

            // Credentials are attached only when the login is not the empty string, and the stored
            // password is paired with it.
            if (ProxyLogin != "")
            {
                proxy.Credentials = new NetworkCredential(ProxyLogin, ProxyPass);
            }
            return proxy;
        }

        #endregion

        #region Request for new cert after revocation

        /// <summary>
        /// Request for new cert after revocation in Athorization
        /// </summary>
        public bool ReqSecondCert
        {
            get;
            set;
        }

        #endregion

        #region Add Signer in ControllerForm

        /// <summary>
        /// Add Signer in ControllerForm
        /// </summary>
        public bool AddSigner
        {
            get;
            set;
        }
        #endregion
    }

    /// <summary>
    /// Used to work with settings of application. (Ver 3.0)
    /// </summary>
    public class SettingsWork
    {
        /// <summary>
        /// File name and path to the config file
        /// </summary>
        private string m_sConfigFileName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\QualeTro.xml";

        /// <summary>
        /// Current settings of the program (higher version - full).
        /// </summary>
        private Settings m_oConfig = new Settings();

        /// <summary>
        /// Current settings of the program (higher version - full).
        /// </summary>
        public Settings Config
        {
            get
            {
                return (m_oConfig);
            }

            set
            {
                m_oConfig = value;
            }
        }

        /// <summary>
        /// Loads a config settings from a file which perviosely exist.
        /// </summary>
        /// <returns>If trye - config load without a proble, else - we failed to do it.</returns>
        public bool LoadConfig()
        {
            // Returns false when deserialization fails, or, when there is no file, when defaulting
            // or saving throws. On a failed read m_oConfig keeps its previous object.
            if (File.Exists(m_sConfigFileName)) //If we found file with configuration.
            {
                //Create a file to read config from it.
                StreamReader FileReader = File.OpenText(m_sConfigFileName);
                XmlSerializer Xml = new XmlSerializer(m_oConfig.GetType());
                try
                {
                    //Deserialize and cast to Settings
                    object DiserializedObject = Xml.Deserialize(FileReader);
                    // Replaces the whole object, so a Settings reference obtained earlier through
                    // Config does not see the loaded values.
                    m_oConfig = (Settings)DiserializedObject;
                }
                catch (Exception) //In Case of problems we tell about it.
                {
                    FileReader.Close();
                    return (false);
                }

                FileReader.Close();
                // Writes the loaded values straight back, so normalised values such as lowercased
                // flags or empty paths replaced by defaults end up in the file.
                SaveConfig();
            }
            else //Else we will work with a deafult values.
            {
                try
                {
                    // Defaults are applied to the existing instance rather than to a new one.
                    m_oConfig.SetDefaults();
                    SaveConfig();
                }
                catch (Exception) //In Case of problems we tell about it.
                {
                    return (false);
                }
            }
            return (true); //If we are ok - return true.
        }

        /// <summary>
        /// Сохраняет настойки приложения в файл.
        /// </summary>
        public void SaveConfig()
        {
            // CreateDirectory does nothing for folders that already exist, so each save only makes
            // sure the config folder and the three certificate folders are present.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\");
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\PfxCertificates");
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\RecepientsCertificates");
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\Avtor\QualeTro\IntermediateCertificates");

            // Serializes into memory first and writes the file only after serialization has
            // finished, so a getter that throws leaves any existing file unchanged.
            MemoryStream Buffer = new MemoryStream();
            StreamWriter FileWriter = new StreamWriter(Buffer);
            Type ObjectType = m_oConfig.GetType();
            // The check is made on the runtime type, and it passes for Settings because that class
            // carries the Serializable attribute.
            if (ObjectType.IsSerializable)
            {
                XmlSerializer SerializeXML = new XmlSerializer(ObjectType);
                SerializeXML.Serialize(FileWriter, m_oConfig);
                FileWriter.Close();
                // Closing the writer flushes it into the buffer. MemoryStream.ToArray still
                // returns the contents after the stream is closed, and WriteAllBytes replaces any
                // existing file.
                System.IO.File.WriteAllBytes(m_sConfigFileName, Buffer.ToArray());
            }
        }
    }
}
