namespace PeldaNia
{
    // A saved account. Password holds the DPAPI-protected password in base64, or "" when none is
    // kept (see Settings).
    public class Account
    {
        public string User { get; set; }
        public string Password { get; set; }
        public int LastServer { get; set; }

        public Account()
        {
            User = "";
            Password = "";
            LastServer = -1;
        }
    }
}
