namespace eInvoice.Abstractions.Interfaces
{
    /// <summary>
    /// Outcome of an operation: success, or failure with an error message
    /// </summary>
    public class Result
    {
        public bool IsSuccess { get; protected init; }
        public bool IsFailure => !IsSuccess;
        public string ErrorMessage { get; protected init; } = string.Empty;

        public static Result Success() => new Result { IsSuccess = true };
        /// <summary>
        /// A null message becomes empty, so ErrorMessage is never null; IsSuccess stays false.
        /// </summary>
        public static Result Failure(string? message) => new Result { ErrorMessage = message ?? string.Empty };
    }

    /// <summary>
    /// Outcome of an operation with a value on success
    /// </summary>
    public class Result<T> : Result
    {
        public T? Value { get; private init; }

        public static Result<T> Success(T value) => new Result<T> { IsSuccess = true, Value = value };
        /// <summary>
        /// Hides the base Failure so a failed Result&lt;T&gt; keeps its type; Value stays default.
        /// </summary>
        public static new Result<T> Failure(string? message) => new Result<T> { ErrorMessage = message ?? string.Empty };
    }
}
