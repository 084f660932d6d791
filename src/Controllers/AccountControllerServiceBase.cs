/*
 * Holds account-related helpers for a controller: a forms authentication service created at
 * construction, UI metadata script generation, and Windows domain credential checks.
 * PrepareUIMetadata resets the localization client cache checksum, then generates JavaScript
 * metadata for the system culture into the content scripts folder and records the culture and
 * version in ViewData. The two domain methods use System.DirectoryServices.AccountManagement and
 * report failure as false rather than throwing.
 */
using System;
using System.DirectoryServices.AccountManagement;
using TrackIt.Application.Web.Base.Configuration;
using TrackIt.Application.Web.Framework.Common;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Core.Configuration;
using TrackIt.Utility.Common.Logging;

namespace TrackIt.Application.Web.Base.Controllers
{
    public class AccountControllerServiceBase : TrackItControllerService
    {
        public IFormsAuthentication FormsAuth { get; private set; }

        public AccountControllerServiceBase(TrackItController controller) : base(controller)
        {
            FormsAuth = new FormsAuthenticationService();
        }

        public void PrepareUIMetadata(string scriptBaseFileName, string idListFileName)
        {
            // Bump the client cache checksum, so that the generated metadata files will not be subject to browser caching
            using (var configurationReader = ConfigurationFactory.GetInstance())
            {
                configurationReader.ResetClientCacheChecksum(
                    ConfigurationLocatorFactory.GetRampConfigurationLocator("TrackIt.Core.Localization"));
            }

            var contentFolder = UrlHelperExtensions.GetContentFolderVirtualPath();
            // MapPath converts the virtual content path to the physical folder into which the
            // metadata scripts are generated.
            var scriptsPath = Controller.Server.MapPath(contentFolder + "scripts/UIMetadata/");
            var culture = TrackIt.Core.Localization.Localization.SystemCultureName;
            Controller.ViewData["Culture"] = culture;
            // The returned version goes into ViewData next to the culture so the view can
            // reference the generated files.
            var metadataVersion = MetadataManager.GenerateJavaScript(culture, scriptsPath, scriptBaseFileName,
                                                                     idListFileName);
            Controller.ViewData["MetadataVersion"] = metadataVersion;
        }

        public bool AreWindowsPassThroughCredentialsValid(string domainName, string windowsUserName, string password)
        {
            bool areWindowsCredentialsValid = false;

            try
            {
                // The context is bound to the domain without explicit credentials;
                // ValidateCredentials then checks the supplied user name and password against it.
                using (var contextUser = new PrincipalContext(ContextType.Domain, domainName))
                {
                    areWindowsCredentialsValid = contextUser.ValidateCredentials(windowsUserName, password);
                }
            }
            catch (Exception) { } // The call has failed. We will return false since the call has failed

            return areWindowsCredentialsValid;
        }

        public bool TryGetSidFromPassThroughWindowsAuthCredentials(string domainName, string windowsUserName, string password, out string sid)
        {
            sid = null;
            try
            {
                // The context is bound with the user's own credentials, so the lookup only
                // succeeds when those credentials are accepted by the domain.
                using (PrincipalContext principalContext = new PrincipalContext(ContextType.Domain, domainName, windowsUserName, password))
                {
                    // Looks up the account by its SAM account name; no match leaves sid null.
                    UserPrincipal userPrincipal = UserPrincipal.FindByIdentity(principalContext, IdentityType.SamAccountName, windowsUserName);
                    if (userPrincipal != null)
                    {
                        // Get the user SID
                        sid = userPrincipal.Sid.ToString();
                        userPrincipal.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex, "Failed to find user {0} by identity", windowsUserName);
            }

            // True only when a SID was found; lookup failures are logged as warnings and return
            // false.
            return sid != null;
        }
    }

}
