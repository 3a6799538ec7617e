/*
 * Like the plain sane-string check, but spaces are allowed inside: the regex needs a non-space
 * allowed character at each end, with any mix of spaces and those characters between them.
 */
using System.Text.RegularExpressions;
using PrilaRia.Common.Validators;

namespace PrilaRia.Common.Validators
{
    public class ValidatorStringSaneWithSpaces : IValidator<string>
    {
        /// <summary>
        /// Each end class needs a character, so at least two are required: "ab" and "a  b" pass,
        /// while "a", " ab" and "ab " fail.
        /// </summary>
        private readonly Regex regex = new Regex(@"^[a-zA-Z0-9_.-]+[ a-zA-Z0-9_.-]*[a-zA-Z0-9_.-]+$");

        public void Validate(string validateMe)
        {
            if (validateMe == null)
            {
                throw new ValidatorException("input is null");
            }

            if (regex.IsMatch(validateMe) == false)
            {
                throw new ValidatorException("no fancy characters allowed");
            }
        }
    }
}
