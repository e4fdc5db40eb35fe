/*
 * Pairs a numeric user id with a password held as a plain string.
 */
namespace CAWebApi.Model
{
    public class UserLoginModel
    {
        public int UserId { get; set; }
        public string Password { get; set; }
    }
}
