namespace TrackIt.Application.Web.Base.Controllers
{
    #region Initialization

    #region using
    using TrackIt.Framework.ErrorHandling;
    #endregion

    #endregion

    /// <summary>
    /// Error code class representing the Error codes the Attachment web layer uses when an error occurs
    /// </summary>
    public sealed class AttachmentWebErrorCode : ErrorCode
    {
        #region Constructor
        /// <summary>
        /// Private constructor for constructing AttachmentWebErrorCode typesafe enums.
        /// </summary>
        /// <param name="code">Private error code.</param>
        private AttachmentWebErrorCode(string code)
            : base(code)
        {
        }
        #endregion

        #region Enum Declarations
        /// <summary>
        /// This message is used when the merged session and database list cannot be built.
        /// </summary>
        [DefaultErrorMessage("Failed to retrieve list of attachments.")]
        public static readonly AttachmentWebErrorCode GetList = new AttachmentWebErrorCode("Web.Attachment.001");

        [DefaultErrorMessage("Failed to delete attachments.")]
        public static readonly AttachmentWebErrorCode Delete = new AttachmentWebErrorCode("Web.Attachment.002");

        /// <summary>
        /// {0} is filled with the requested file name by the Open action.
        /// </summary>
        [DefaultErrorMessage("Could not open attachment {0}.")]
        public static readonly AttachmentWebErrorCode Open = new AttachmentWebErrorCode("Web.Attachment.003");
        #endregion
    }
}
