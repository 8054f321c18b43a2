using System;

namespace PelsaRel.Exceptions
{
    /// <summary>
    /// Excessão lançada em operações de validação
    /// </summary>
    public class ValidationException : Exception
    {
        /// <summary>
        /// Only a message is kept; no inner exception is wrapped.
        /// </summary>
        public ValidationException(string message)
            : base(message)
        {
        }
    }
}
