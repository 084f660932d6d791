// Stand-in for the sign-in service: opens each new HTTP session's client session for the
// technician that the TrackIt.SignIn.Technician setting names, read from the database.
using System;
using System.Web;
using TrackIt.Application.Web.Base;
using TrackIt.Application.Web.Framework.Mvc;
using TrackIt.Core.BOM.Common;
using TrackIt.Core.ClientSession;
using TrackIt.Core.Credential;
using TrackIt.Core.DataAccess;
using TrackIt.Core.Localization;
using TrackIt.Utility.Common;

namespace TrackIt.Stubs.SignIn
{
    public class SignInModule : IHttpModule
    {
        public void Init(HttpApplication application)
        {
            application.PostAcquireRequestState += (sender, args) =>
            {
                var session = ((HttpApplication)sender).Context.Session;
                if (session != null && session[TrackItBaseController.ClientSessionKey] == null)
                {
                    SignIn(new HttpSessionStateWrapper(session));
                }
            };
        }

        /// <summary>
        /// Puts the named technician's client session, credentials and technician info into the
        /// session; without a named or known technician, none.
        /// </summary>
        public static void SignIn(HttpSessionStateBase session)
        {
            var name = SettingsUtility.GetSetting("TrackIt.SignIn.Technician");
            var rows = DataAccess.Query("SELECT Id, Name, FullName FROM Technician WHERE Name = @p0 AND IsEnabled = 1", name);
            if (rows.Rows.Count == 0)
            {
                return;
            }
            var row = rows.Rows[0];
            var language = Localization.ConfigurationManager.GetTechnicianLanguageConfiguration(name).LanguagePreference;
            session[TrackItBaseController.ClientSessionKey] = new ClientSession(name, Localization.SystemCultureName, language.CultureName);
            session[TrackItBaseController.ClientCredentialsKey] = new Credentials(name, row["FullName"].GetStringValue(name));
            session[SessionHelperBase.TechnicianInfoKey] = new TechnicianInfo { Id = Convert.ToInt32(row["Id"]), Name = name };
        }

        public void Dispose()
        {
        }
    }
}
