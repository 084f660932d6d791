<%@ Application Language="C#" Inherits="TrackIt.Application.Web.Framework.Mvc.TrackItMvcApplication" %>
