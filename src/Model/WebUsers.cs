/*
 * Mirrors the WebUsers table columns; Security_Stamp holds the issued token.
 */
namespace WelvaNix.Model
{
    public class WebUsers
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string Security_Stamp { get; set; }
    }
}
