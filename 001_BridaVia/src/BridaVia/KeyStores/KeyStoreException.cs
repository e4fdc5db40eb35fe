using System;

namespace BridaVia.KeyStores
{
    #region exceptions
    /// <summary>
    /// The base class for credential operations errors, raised when something can not be found
    /// or a specific  credential access condition is not met.
    /// </summary>
    public class KeyStoreException : Exception
    {
        /// <summary>
        /// The parameterless form keeps the default Exception message. Catching this type also
        /// catches every subclass below.
        /// </summary>
        public KeyStoreException() : base() { }
        /// <summary>
        /// Wraps a lower-level failure so that its cause stays reachable through InnerException.
        /// </summary>
        public KeyStoreException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Something is missing from the local/remote infrastructure,
    /// or a method is missing in .NET runtime.
    /// </summary>
    public class KeyStoreNotImplementedException : KeyStoreException
    {
        /// <summary>
        /// This derives from KeyStoreException, not NotImplementedException, so a handler for
        /// NotImplementedException will not catch it.
        /// </summary>
        public KeyStoreNotImplementedException() : base() { }
    }

    /// <summary>
    /// Something was not found in the local/remote credential infrastructure.
    /// </summary>
    public class KeyStoreNotFoundException : KeyStoreException
    {
        public KeyStoreNotFoundException() : base() { }
        /// <summary>
        /// Lets a lookup failure carry the underlying error from the store.
        /// </summary>
        public KeyStoreNotFoundException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Credential operation requires a pre-authentication with a password or a PIN.
    /// </summary>
    public class KeyStoreLoginRequiredException : KeyStoreException
    {
        public KeyStoreLoginRequiredException() : base() { }
    }

    /// <summary>
    /// A password is wrong, either in matching a lock or an edit operation.
    /// </summary>
    public class KeyStoreInvalidPasswordException : KeyStoreException
    {
        public KeyStoreInvalidPasswordException() : base() { }
    }

    /// <summary>
    /// Something is locked for access credential operation, and a login is required. 
    /// A looped login cannot be resolved.
    /// Either things are locked but no function is called to acquire a credential, or the function provides
    /// invalid credential.
    /// </summary>
    public class KeyStoreLockedException : KeyStoreException
    {
        public KeyStoreLockedException() : base() { }
        /// <summary>
        /// Carries the underlying error when a lock stays unresolved.
        /// </summary>
        public KeyStoreLockedException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// An allocation is needed for a store image, but memory is insufficient to proceed.
    /// </summary>
    public class KeyStoreNoMemoryException : KeyStoreException
    {
        public KeyStoreNoMemoryException() : base() { }
        /// <summary>
        /// Carries the failed allocation's error as InnerException.
        /// </summary>
        public KeyStoreNoMemoryException(string message, Exception inner) : base(message, inner) { }
    }
    #endregion
}
