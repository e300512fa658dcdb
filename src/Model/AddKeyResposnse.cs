/*
 * Result envelope the service returns, holding a status code string, a payload and a message.
 */
namespace WelvaNix.Model
{
    public class AddKeyResposnse
    {
        public string Status_Code { get; set; }
        public string Data { get; set; }
        public string Message { get; set; }
    }
}
