using FluentValidation.Results;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public static class ValidationFailureExtensions
    {
        /// <summary>
        /// Returns ErrorCode as it is, so a failure without an error code has no resource name.
        /// </summary>
        extension(ValidationFailure failure)
        {
            /// <summary>
            /// The handlers read ValidationFailure.ResourceName, which FluentValidation 9 (the oldest served)
            /// no longer has: there the resource name of a failure is its ErrorCode.
            /// </summary>
            public string ResourceName => failure.ErrorCode;
        }
    }
}
