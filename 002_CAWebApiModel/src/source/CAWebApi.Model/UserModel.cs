/*
 * Flat data class for one user: a numeric id plus string fields for name parts, location,
 * organization, title, description, email and further identifiers such as UID, DnQualifier, Edrpou
 * and Drfo.
 */
namespace CAWebApi.Model
{
    public class UserModel
    {
        /// <summary>
        /// Same int type as the UserId in CertificateModel and UserLoginModel.
        /// </summary>
        public int UserId { get; set; }
        /// <summary>
        /// Every field below is a string that stays null when unset.
        /// </summary>
        public string CommonName { get; set; }
        public string Surname { get; set; }
        public string SerialNumber { get; set; }
        public string Country { get; set; }
        public string Locality { get; set; }
        public string State { get; set; }
        public string Organization { get; set; }
        public string OrganizationUnit { get; set; }
        public string Title { get; set; }
        public string Description { get; set; }
        public string GivenName { get; set; }
        public string Initials { get; set; }
        public string Email { get; set; }
        public string UID { get; set; }
        public string DnQualifier { get; set; }
        public string Edrpou { get; set; }
        public string Drfo { get; set; }
    }
}
