// Stand-in for the HslCommunication library: the result type its reads return.
using System;

namespace HslCommunication
{
    /// <summary>
    /// Outcome of an operation: IsSuccess, and on failure a message saying why.
    /// </summary>
    public class OperateResult
    {
        public bool IsSuccess { get; set; }
        public string Message { get; set; }

        public OperateResult()
        {
        }

        public OperateResult(string message)
        {
            Message = message;
        }
    }

    /// <summary>
    /// Outcome of an operation that gives a value, in Content when IsSuccess.
    /// </summary>
    public class OperateResult<T> : OperateResult
    {
        public T Content { get; set; }

        public OperateResult(string message) : base(message)
        {
        }

        public OperateResult(T content)
        {
            IsSuccess = true;
            Content = content;
        }
    }
}
