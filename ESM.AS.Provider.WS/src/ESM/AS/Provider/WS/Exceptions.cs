using System;

namespace ESM.AS.Provider.WS
{
    /// <summary>
    /// File handle 이 닫혀있거나 해제되어 있어서, Not Used 인 경우에 발생하는 예외
    /// </summary>
    [Serializable]
    public class FileHandleNotFoundException : Exception
    {
        /// <summary>
        /// Private, so code outside this class must give a message. new
        /// FileHandleNotFoundException() does not compile there, and the type cannot satisfy a
        /// new() constraint.
        /// </summary>
        private FileHandleNotFoundException()
            : base() { }

        public FileHandleNotFoundException(string message)
            : base(message) { }

        public FileHandleNotFoundException(string message, Exception inner)
            : base(message, inner) { }
    }
    /// <summary>
    /// Kernel 에게 File Handle을 닫도록 요청한 경우, 문제가 발생하여 닫히지 않을 때 발생하는 예외
    /// </summary>
    [Serializable]
    public class FileHandleColseException : Exception
    {
        /// <summary>
        /// Same rule as FileHandleNotFoundException: a close failure can only be raised with a
        /// message.
        /// </summary>
        private FileHandleColseException()
            : base() { }

        public FileHandleColseException(string message)
            : base(message) { }

        /// <summary>
        /// Keeps the underlying failure as InnerException so its type and stack trace stay visible
        /// to the handler.
        /// </summary>
        public FileHandleColseException(string message, Exception inner)
            : base(message, inner) { }
    }
    /// <summary>
    /// Mutex 방식의 업데이트인 경우.
    /// 제한된 시간 내에 Mutex 에 대한 소유권을 획득하지 못하면
    /// 작동되는 예외 (Master 에서 별도 처리)
    /// </summary>
    [Serializable]
    public class UpdateFailureException : Exception
    {
        /// <summary>
        /// Unlike the two file handle exceptions, this and the remaining types may be created
        /// without a message, and Message then holds the default text from Exception.
        /// </summary>
        public UpdateFailureException() : base() { }
        public UpdateFailureException(string message) : base(message) { }
        public UpdateFailureException(string message, Exception inner) : base(message, inner) { }
    }
    /// <summary>
    /// 레지스트리 관련 작용시 레지스트리 찾지 못한 경우.
    /// </summary>
    [Serializable]
    public class RegistryNotFoundException : Exception
    {
        public RegistryNotFoundException() : base() { }
        public RegistryNotFoundException(string message) : base(message) { }
        public RegistryNotFoundException(string message, Exception inner) : base(message, inner) { }
    }
    /// <summary>
    /// 현재 클라이언트에서 지원되지 않는 수집항목을 호출하였을 때
    /// </summary>
    [Serializable]
    public class SensorIsNotImplementedException : Exception
    {
        public SensorIsNotImplementedException() : base() { }
        public SensorIsNotImplementedException(string message) : base(message) { }
        public SensorIsNotImplementedException(string message, Exception inner) : base(message, inner) { }
    }
    /// <summary>
    /// IoControl 관련 작용시 문제가 발생한 경우.
    /// </summary>
    [Serializable]
    public class IoControlException : Exception
    {
        public IoControlException() : base() { }
        public IoControlException(string message) : base(message) { }
        public IoControlException(string message, Exception inner) : base(message, inner) { }
    }
}
