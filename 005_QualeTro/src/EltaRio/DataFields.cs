/*
 * A data contract of fifteen string fields, each internal and marked DataMember, so
 * DataContractSerializer reads and writes them even though none is public; with no Name given,
 * each serialized member name matches its field name exactly, including case.
 */
using System.Runtime.Serialization;

namespace EltaRio
{
    [DataContract]
    public class DataFields
    {
        [DataMember]
        internal string CN;
        [DataMember]
        internal string SN;
        [DataMember]
        internal string G;
        [DataMember]
        internal string C;
        [DataMember]
        internal string ST;
        [DataMember]
        internal string L;
        [DataMember]
        internal string edrpou;
        [DataMember]
        internal string drfo;
        [DataMember]
        internal string O;
        [DataMember]
        internal string OU;
        [DataMember]
        internal string T;
        [DataMember]
        internal string email;
        [DataMember]
        internal string isstamp;
        [DataMember]
        internal string CAtemplate;
        [DataMember]
        internal string SERIALNUMBER;
    }
}
