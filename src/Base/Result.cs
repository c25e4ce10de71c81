using System;

namespace Base
{
    // The outcome of an operation: a status name ("Success" or an error name) and, for errors, a message.
    public class Status
    {
        public const string Success = "Success";
        public const string InvalidRemoteData = "InvalidRemoteData";
        public const string NetworkError = "NetworkError";

        public string Name { get; private set; }

        public Status(string name)
        {
            Name = name;
        }

        public bool IsSuccess
        {
            get { return Name == Success; }
        }

        public static implicit operator Status(string name)
        {
            return new Status(name);
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public class Result
    {
        public Status Status { get; private set; }
        public string Message { get; private set; }

        public bool IsSuccess
        {
            get { return Status.IsSuccess; }
        }

        public Result(Status status, string message = null)
        {
            Status = status;
            Message = message;
        }

        // forwards the failure of another result
        public Result(Result other)
            : this(other.Status, other.Message)
        {
        }

        public override string ToString()
        {
            return Message == null ? Status.ToString() : Status + ": " + Message;
        }
    }

    public class Result<T> : Result
    {
        private readonly T _value;

        public Result(T value)
            : base(Status.Success)
        {
            _value = value;
        }

        public Result(Status status, string message = null)
            : base(status, message)
        {
        }

        public Result(Result other)
            : base(other)
        {
        }

        public T Value
        {
            get
            {
                if (!IsSuccess)
                    throw new InvalidOperationException("no value in a failed result: " + this);
                return _value;
            }
        }

        public static implicit operator Result<T>(T value)
        {
            return new Result<T>(value);
        }
    }

    public delegate void ResultCallback(Result result);
    public delegate void ResultCallback<T>(Result<T> result);
}
