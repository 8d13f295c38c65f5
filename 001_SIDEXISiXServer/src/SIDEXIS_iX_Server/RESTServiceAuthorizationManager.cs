/*
 * Authenticates each incoming WCF REST call before its operation runs, by reading credentials from
 * the HTTP request headers and checking them against the user list held by MainForm._Users. An
 * Authorization header with Base64 "name:password" after the scheme word is always required. When
 * both CustomName and CustomPassword headers are present, their Base64-decoded values are checked
 * instead, and the log line ends with a "*" marker. Returning false denies the call, but only the
 * failed user check sets the 401 status explicitly; a missing Authorization header returns false
 * without touching the response.
 */
using System;
using System.ServiceModel;
using System.Text;
using Common.NET;
using System.ServiceModel.Channels;
using System.Net;
using System.ServiceModel.Web;


namespace SIDEXIS_iX_Server
{
    public class RESTServiceAuthorizationManager : ServiceAuthorizationManager
    {

        protected override bool CheckAccessCore(OperationContext operationContext)
        {
            HttpRequestMessageProperty httpHeader = operationContext.RequestContext.RequestMessage.Properties[HttpRequestMessageProperty.Name] as HttpRequestMessageProperty;

            string username = httpHeader.Headers["CustomName"];
            string password = httpHeader.Headers["CustomPassword"];
            string strName = string.Empty;
            string strPass = string.Empty;
            string strActionInFormsName = string.Empty;
            string strActionInFormsPass = string.Empty;
            // A single space by default, swapped for "*" when the custom headers supplied the
            // credentials, so the log line shows which way the name arrived.
            string strActionInFormsReportUserInfo = " ";
            string value = httpHeader.Headers["Authorization"];
            if (value == null)
            {
                return false;
            }
            // Keeps only the part after the scheme word, e.g. "Basic dXNlcjpwdw==" yields
            // "dXNlcjpwdw==", which decodes below to "user:pw".
            value = value.Split(' ')[1];

            string credentials = Encoding.UTF8.GetString(Convert.FromBase64String(value));
            // Splitting into at most two parts keeps further colons inside the password, so
            // "ann:a:b" gives name "ann" and password "a:b".
            string[] credentialParts = credentials.Split(new[] { ':' }, 2);

            if (username == null || password == null)
            {
                strName = credentialParts[0];
                strPass = credentialParts[1];
            }
            else
            {
                strActionInFormsName = Encoding.UTF8.GetString(Convert.FromBase64String(username));
                strActionInFormsPass = Encoding.UTF8.GetString(Convert.FromBase64String(password));
                strName = strActionInFormsName;
                strPass = strActionInFormsPass;
                strActionInFormsReportUserInfo = "*";
            }

            // The found user's name and password must both compare equal to the submitted ones; a
            // missing user or any mismatch takes the 401 branch.
            User user = MainForm._Users.Find(strName);
            if (user == null ||  // user not found
               user.Name.CompareTo(strName) != 0  || // user name wrong
               user.Password.CompareTo(strPass) != 0)  // user pass wrong
            {
                Reporter.getInstance().Information("User " + strName + " could not be authenticated. Unknown or wrong Username or Password (401)" + strActionInFormsReportUserInfo);
                WebOperationContext.Current.OutgoingResponse.StatusCode = System.Net.HttpStatusCode.Unauthorized;
                return false;
            }

            return true;
        }
    }
}
