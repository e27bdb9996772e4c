/*
 * The result of a command: a status, the error messages and the FluentValidation result they came
 * from.
 */
using System.Collections.Generic;
using System.Linq;
using FluentValidation.Results;

namespace Dalsalix.Zalvalor.Infrastructure
{
    public enum CommandResponseStatusCodeEnum
    {
        Success,
        Failed
    }

    public class CommandResponse
    {
        /// <summary>
        /// StatusCode defaults to Success, the enum's first member.
        /// </summary>
        public CommandResponseStatusCodeEnum StatusCode { get; set; }
        public List<string> ErrorMessages { get; set; } = new List<string>();
        public ValidationResult Errors { get; set; } = new ValidationResult();

        public CommandResponse()
        {
        }

        public CommandResponse(ValidationResult validationResult)
        {
            // A null result counts as no errors.
            Errors = validationResult ?? new ValidationResult();
            ErrorMessages.AddRange(Errors.Errors.Select(error => error.ErrorMessage));
            // The status becomes Failed only when the result has failures; otherwise it stays
            // Success.
            if (ErrorMessages.Any())
            {
                StatusCode = CommandResponseStatusCodeEnum.Failed;
            }
        }

        /// <summary>
        /// Keeps ErrorMessages and Errors in step, so each message has a matching failure for the
        /// field.
        /// </summary>
        public void SetError(string field, string message)
        {
            ErrorMessages.Add(message);
            Errors.Errors.Add(new ValidationFailure(field, message));
            StatusCode = CommandResponseStatusCodeEnum.Failed;
        }
    }
}
