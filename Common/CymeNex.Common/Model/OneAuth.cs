/*
 * Records stored per user SID in encrypted local settings: an account's email and OneAuth
 * permission, and each service's TOTP secret.
 */
namespace CymeNex.Common.Model.OneAuth
{
    public class OneAuthAccountInfoDB
    {
        public bool OneAuthAllowed { get; set; }
        public string UserEmail { get; set; }
    }

    public class OneAuthServiceInfoDB
    {
        public string ServiceName { get; set; }
        /// <summary>
        /// The service's TOTP secret, Base32.
        /// </summary>
        public string Secret { get; set; }
    }
}
