/*
 * Declares a WCF REST contract with two JSON GET operations: getToken trades a user name and
 * password for a token, and addNewKey spends that token to add a customer key.
 */
using WelvaNix.Model;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace WelvaNix
{
    [ServiceContract]
    public interface IService1
    {
        [OperationContract]
        [WebGet(UriTemplate = "getToken?Username={Username}&Password={Password}", ResponseFormat = WebMessageFormat.Json)]
        AddKeyResposnse getToken(string Username, string Password);

        /// <summary>
        /// The tests show that a token works for one addNewKey call only.
        /// </summary>
        [OperationContract]
        [WebGet(UriTemplate = "addNewKey?Token={Token}&CustomerName={CustomerName}", ResponseFormat = WebMessageFormat.Json)]
        AddKeyResposnse addNewKey(string Token, string CustomerName);
    }
}
