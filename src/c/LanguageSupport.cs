using System;
using System.Runtime.Serialization;

namespace c
{
    /// <summary>
    /// Holds the message of the startup stage in progress, for the error when a stage fails.
    /// </summary>
    internal struct LanguageSupport
    {
        private ManagedStringRoot root;
    }

    internal class Progress
    {
        internal enum State
        {
            NotStarted,
            Started,
            Finished,
        }
    }

    /// <summary>
    /// Names this module.
    /// </summary>
    internal class ThisModule
    {
    }

    [Serializable]
    internal class ModuleLoadException : Exception
    {
        public ModuleLoadException(string message) : base(message)
        {
        }

        public ModuleLoadException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected ModuleLoadException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }

    /// <summary>
    /// Thrown when cleaning up after a failed load fails too: the load's exception is the inner
    /// one, the cleanup's is NestedException.
    /// </summary>
    [Serializable]
    internal class ModuleLoadExceptionHandlerException : ModuleLoadException
    {
        public ModuleLoadExceptionHandlerException(string message, Exception innerException, Exception nestedException) : base(message, innerException)
        {
            NestedException = nestedException;
        }

        protected ModuleLoadExceptionHandlerException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }

        public Exception NestedException { get; }
    }
}
