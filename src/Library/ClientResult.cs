/*
 * Carries the outcome of a client call as a success flag plus either an error message or, in the
 * generic form, a value, which callers read only after checking Success.
 */
namespace PriraTor.Connectors.Norvetra.Library
{
    public class ClientResult
    {
        public bool Success { get; protected set; }
        public string ErrorMessage { get; protected set; }

        public static ClientResult Ok()
        {
            return new ClientResult { Success = true };
        }

        public static ClientResult Error(string error_message)
        {
            return new ClientResult { Success = false, ErrorMessage = error_message };
        }
        
    }

    public class ClientResult<T> : ClientResult
    {
        public T Value { get; private set; }

        public new static ClientResult<T> Ok(T value)
        {
            return new ClientResult<T> { Success = true, Value = value };
        }

        /// <summary>
        /// On failure Value stays at its default, so reading it without checking Success gives null
        /// for reference types.
        /// </summary>
        public new static ClientResult<T> Error(string error_message)
        {
            return new ClientResult<T> { Success = false, ErrorMessage = error_message };
        }
    }
}
