/*
 * Holds who a client acts for and the state of a signed-in session. A ClientSession gets a fresh
 * identifier when built and keeps its principal and cultures fixed. It stays valid until Close is
 * called.
 */
using System;

namespace TrackIt.Core.Credential
{
    /// <summary>
    /// Who a client session acts for.
    /// </summary>
    [Serializable]
    public class Credentials
    {
        public Credentials(string principalName, string fullName)
        {
            PrincipalName = principalName;
            FullName = fullName;
        }

        /// <summary>
        /// Both values are fixed at construction, and no code outside the class can set them.
        /// </summary>
        public string PrincipalName { get; private set; }

        public string FullName { get; private set; }
    }
}

namespace TrackIt.Core.ClientSession
{
    public interface IClientSession
    {
        string DefaultCultureName { get; }
        string UserCultureName { get; }
        ClientSessionIdentifier Identifier { get; }
        string PrincipalName { get; }
        bool IsValid();
        void Close();
    }

    [Serializable]
    public class ClientSessionIdentifier
    {
        public ClientSessionIdentifier(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; private set; }
    }

    /// <summary>
    /// A signed-in client's session: valid from creation until closed.
    /// </summary>
    [Serializable]
    public class ClientSession : IClientSession
    {
        /// <summary>
        /// Private fields are part of the serialized state, so a closed session stays closed when
        /// copied through serialization.
        /// </summary>
        private bool _closed;

        public ClientSession(string principalName, string defaultCultureName, string userCultureName)
        {
            // Guid.NewGuid gives each session its own identifier, even for the same principal.
            Identifier = new ClientSessionIdentifier(Guid.NewGuid());
            PrincipalName = principalName;
            DefaultCultureName = defaultCultureName;
            UserCultureName = userCultureName;
        }

        public string DefaultCultureName { get; private set; }
        public string UserCultureName { get; private set; }
        public ClientSessionIdentifier Identifier { get; private set; }
        public string PrincipalName { get; private set; }

        public bool IsValid()
        {
            return !_closed;
        }

        public void Close()
        {
            // Closing is one-way and may be repeated; nothing here reopens a session.
            _closed = true;
        }
    }
}
