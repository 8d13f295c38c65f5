/*
 * Accepts every user name and password pair, so the Basic credentials that WCF checks for the
 * HTTPS endpoint always pass this step.
 */
using System;
using System.IdentityModel.Selectors;
using System.IdentityModel.Tokens;
using System.ServiceModel;

namespace SIDEXIS_iX_Server
{
    class RESTUsernamePasswordValidator : UserNamePasswordValidator
    {
        /// <summary>
        /// Allows any login
        /// </summary>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        public override void Validate(string userName, string password)
        {
            // No validation is done here. Action filtering
            // happens in the RESTServiceAuthorizationManager class.
        }
    }
}
