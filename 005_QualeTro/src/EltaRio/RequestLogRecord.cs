namespace EltaRio
{
    /// <summary> Запись о запросе, отправленном в ЦСК со страницы сертификатов </summary>
    public class RequestLogRecord
    {
        public string nCert { get; private set; }
        public int WebId { get; private set; }
        public string Reason { get; private set; }
        /// <summary>
        /// This is the only settable property, so the status can change after the record is
        /// created.
        /// </summary>
        public string StatusMessage { get; set; }

        public RequestLogRecord(string time, string certDn, int webId, string reason, string status)
        {
            nCert = certDn;
            WebId = webId;
            Reason = reason;
            StatusMessage = status;
        }
    }
}
